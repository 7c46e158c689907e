using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo;

/// <summary>Calls on a driver collection that the repositories use beside the driver's own.</summary>
public static class MongoCollectionExtensions
{
    /// <summary>The first document that matches, or null.</summary>
    public static async Task<T?> FindOneAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> predicate)
        => await collection.Find(predicate).Limit(1).FirstOrDefaultAsync();

    // The driver's filter-expression calls for files that do not import
    // MongoDB.Driver, with the driver's own results.

    /// <summary>The driver's FindAsync(filter): a cursor over the matches.</summary>
    public static Task<IAsyncCursor<T>> FindAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> filter)
        => IMongoCollectionExtensions.FindAsync(collection, filter);

    /// <summary>Reads the rest of a cursor into a list.</summary>
    public static List<T> ToList<T>(this IAsyncCursor<T> cursor) => IAsyncCursorExtensions.ToList(cursor);

    /// <summary>The driver's DeleteOneAsync(filter); its result also reads as the count deleted.</summary>
    public static async Task<DeleteOneOutcome> DeleteOneAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> filter)
        => new(await IMongoCollectionExtensions.DeleteOneAsync(collection, filter));

    /// <summary>The driver's ReplaceOneAsync(filter, replacement); its result also reads as a bool.</summary>
    public static async Task<ReplaceOneOutcome> ReplaceOneAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> filter, T replacement)
        => new(await IMongoCollectionExtensions.ReplaceOneAsync(collection, filter, replacement));

    /// <summary>The driver's FindAsync(filter) with a cancellation token: a cursor over the matches.</summary>
    public static Task<IAsyncCursor<T>> FindAsync<T>(this IMongoCollection<T> collection, Expression<Func<T, bool>> filter, CancellationToken cancellationToken)
        => IMongoCollectionExtensions.FindAsync(collection, filter, cancellationToken: cancellationToken);
}

/// <summary>A delete's result, which callers may also take as the number of documents deleted.</summary>
public sealed class DeleteOneOutcome(DeleteResult result) : DeleteResult
{
    public override bool IsAcknowledged => result.IsAcknowledged;

    public override long DeletedCount => result.DeletedCount;

    public static implicit operator long(DeleteOneOutcome outcome) => outcome.DeletedCount;
}

/// <summary>
/// A replace's result, which callers may also take as a bool: true when the server acknowledged
/// the replace and a stored document matched the filter.
/// </summary>
public sealed class ReplaceOneOutcome(ReplaceOneResult result) : ReplaceOneResult
{
    public override bool IsAcknowledged => result.IsAcknowledged;

    public override bool IsModifiedCountAvailable => result.IsModifiedCountAvailable;

    public override long MatchedCount => result.MatchedCount;

    public override long ModifiedCount => result.ModifiedCount;

    public override MongoDB.Bson.BsonValue UpsertedId => result.UpsertedId;

    public static implicit operator bool(ReplaceOneOutcome outcome)
        => outcome.IsAcknowledged && outcome.MatchedCount > 0;
}
