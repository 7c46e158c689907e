using System.Linq.Expressions;
using MongoDB.Driver;
using TorroZo.Common;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// A query over one collection, built up with Where, OrderBy, Skip and Take and run on the server
/// by its terminal calls. Every call that narrows or orders returns a new query.
/// </summary>
public interface IMongoQuery<T>
{
    IMongoCollection<T> Collection { get; }

    IMongoQuery<T> Where(Expression<Func<T, bool>> predicate);

    IMongoListQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);

    IMongoListQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    /// <summary>A further sort key, after those given before it.</summary>
    IMongoListQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);

    IMongoListQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    IMongoQuery<T> Skip(int count);

    IMongoQuery<T> Take(int count);

    // The driver's names for a sort and a limit.
    IMongoListQuery<T> SortByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    IMongoListQuery<T> Limit(int count);

    Task<List<T>> ToListAsync();

    /// <summary>The first match, or null.</summary>
    Task<T?> FetchAsync();

    /// <summary>
    /// The matches as a collection; with expectTotalCount it also counts every match, ignoring
    /// Skip and Take, into TotalRecordsCount.
    /// </summary>
    Task<TCollection> FetchAsync<TItem, TCollection>(bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new();

    Task<T?> FirstOrDefaultAsync();

    Task<bool> AnyAsync();

    Task<long> CountAsync();

    /// <summary>The driver's LINQ over the whole collection, narrowed by this query's Where filters.</summary>
    IQueryable<T> AsQueryable();

    Task InsertAsync(T entity);

    /// <summary>Applies the update that the builder gives to every match.</summary>
    Task<UpdateResult> UpdateAsync(Func<UpdateDefinitionBuilder<T>, UpdateDefinition<T>> update);

    Task<DeleteResult> DeleteAsync();

    Task<DeleteResult> DeleteManyAsync();

    /// <summary>
    /// Replaces the stored document that has the entity's id; with upsert, inserts it when none has
    /// (an entity with an empty id gets a new one first).
    /// </summary>
    Task<ReplaceOneResult> ReplaceAsync(T entity, bool upsert = false);

    /// <summary>The first document that matches both this query and the filter, or null.</summary>
    Task<T?> FirstOrDefaultAsync(FilterDefinition<T> filter);

    /// <summary>Sets one field to the value on every match.</summary>
    Task<UpdateResult> SetAsync<TField>(Expression<Func<T, TField>> field, TField value);

    /// <summary>One page of the matches (PageIndex from zero), with TotalRecordsCount when asked for.</summary>
    Task<TCollection> FetchAsync<TItem, TCollection>(int pageIndex, int pageSize, bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new();

    Task InsertOneAsync(T entity);

    /// <summary>Deletes the first match.</summary>
    Task<DeleteResult> DeleteOneAsync();

    /// <summary>Adds amount to the field of every match, on the server ($inc).</summary>
    Task<UpdateResult> IncrementAsync<TField>(Expression<Func<T, TField>> field, TField amount);

    /// <summary>
    /// Narrows by field values: each key names a member of T (case aside) and each value is
    /// written as that member is stored.
    /// </summary>
    IMongoQuery<T> Query(IDictionary<string, object> fields);

    /// <summary>This query's matches projected on the server to the selector's value.</summary>
    IMongoSelection<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);

    /// <summary>
    /// Runs an aggregation pipeline: this query's filter as a first $match, then the stages, each a
    /// document given as a dictionary; the results are read as TResult.
    /// </summary>
    Task<List<TResult>> AggregateAsync<TResult>(IEnumerable<IDictionary<string, object>> stages);
}

/// <summary>
/// A query that OrderBy, ThenBy, SortByDescending or Limit gave: its FetchAsync() returns every
/// match as a list, where an unsorted query's returns the first match.
/// </summary>
public interface IMongoListQuery<T> : IMongoQuery<T>
{
    new Task<List<T>> FetchAsync();
}

/// <summary>A query's matches projected to one value each (see IMongoQuery.Select).</summary>
public interface IMongoSelection<TResult>
{
    /// <summary>The first match's value, if there is one.</summary>
    Task<List<TResult>> FirstAsync();
}

/// <summary>FetchAsync on a selection: the first match's value, or null when nothing matches.</summary>
public static class MongoSelectionOfValues
{
    public static async Task<TResult?> FetchAsync<TResult>(this IMongoSelection<TResult> selection) where TResult : struct
        => (await selection.FirstAsync()) is [var value] ? value : null;
}

public static class MongoSelectionOfObjects
{
    public static async Task<TResult?> FetchAsync<TResult>(this IMongoSelection<TResult> selection) where TResult : class
        => (await selection.FirstAsync()).FirstOrDefault();
}

public static class MongoQueryExtensions
{
    /// <summary>DeleteAsync with the entity type named at the call.</summary>
    public static Task<DeleteResult> DeleteAsync<T>(this IMongoQuery<T> query) => query.DeleteAsync();
}
