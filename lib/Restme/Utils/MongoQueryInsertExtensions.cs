using MongoDB.Driver;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Restme.Utils;

/// <summary>Writes through a query's collection.</summary>
public static class MongoQueryInsertExtensions
{
    /// <summary>Inserts the entities in one command.</summary>
    public static Task InsertManyAsync<T>(this IMongoQuery<T> query, IEnumerable<T> entities)
        => query.Collection.InsertManyAsync(entities);
}
