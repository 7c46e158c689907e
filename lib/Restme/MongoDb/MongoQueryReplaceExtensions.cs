namespace TorroZo.Restme.MongoDb;

// IMongoQuery<T>.ReplaceAsync(entity, upsert) under the other names that callers give its flag
// (ReplaceAsync(x, isUpsert: true)); one class for each name, as one class cannot hold two.

public static class MongoQueryIsUpsertExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T entity, bool isUpsert)
        => query.ReplaceAsync(entity, upsert: isUpsert);
}

public static class MongoQueryUseUpsertExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T entity, bool useUpsert)
        => query.ReplaceAsync(entity, upsert: useUpsert);
}

// ReplaceAsync(item: x, upsert: true) and ReplaceAsync(x, saveNew: true)
public static class MongoQueryItemExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T item, bool upsert)
        => query.ReplaceAsync(item, upsert);
}

public static class MongoQuerySaveNewExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T entity, bool saveNew)
        => query.ReplaceAsync(entity, upsert: saveNew);
}

// ReplaceAsync(x, replaceIfExist: true)
public static class MongoQueryReplaceIfExistExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T entity, bool replaceIfExist)
        => query.ReplaceAsync(entity, upsert: replaceIfExist);
}
