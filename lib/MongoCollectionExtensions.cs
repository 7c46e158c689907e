using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo;

/// <summary>Calls on a driver collection that the repositories use beside the driver's own.</summary>
public static class MongoCollectionExtensions
{
    /// <summary>The first document that matches, or null.</summary>
    public static async Task<T?> FindOneAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> filter)
        => await collection.Find(filter).Limit(1).FirstOrDefaultAsync();
}
