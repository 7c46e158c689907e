using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb.Extensions;

/// <summary>IMongoQuery calls in the forms that some callers write them.</summary>
public static class MongoQueryExtensions
{
    /// <summary>IMongoQuery.Where with the entity type written out: query.Where&lt;Account&gt;(a => ...).</summary>
    public static IMongoQuery<T> Where<T>(this IMongoQuery<T> query, Expression<Func<T, bool>> predicate)
        => query.Where(predicate);
}
