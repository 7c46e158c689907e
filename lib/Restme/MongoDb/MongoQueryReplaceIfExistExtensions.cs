namespace TorroZo.Restme.MongoDb;

/// <summary>
/// IMongoQuery&lt;T&gt;.ReplaceAsync(entity, upsert) under the name that the OmniChannel callers give
/// its flag: ReplaceAsync(x, replaceIfExist: true) replaces the stored document with the entity's
/// id, or inserts the entity when none has it.
/// </summary>
public static class MongoQueryReplaceIfExistExtensions
{
    public static Task<MongoDB.Driver.ReplaceOneResult> ReplaceAsync<T>(this IMongoQuery<T> query, T entity, bool replaceIfExist)
        => query.ReplaceAsync(entity, upsert: replaceIfExist);
}
