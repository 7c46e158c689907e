using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using TorroZo.Common;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Runs an IMongoQuery through the driver: Where expressions become one filter, OrderBy keys a
/// sort, Skip and Take the find's skip and limit.
/// </summary>
public class MongoQuery<T>(
    IMongoCollection<T> collection,
    FilterDefinition<T>? filter = null,
    SortDefinition<T>? sort = null,
    int? skip = null,
    int? limit = null) : IMongoQuery<T>
{
    public IMongoCollection<T> Collection { get; } = collection;

    private FilterDefinition<T> Filter => filter ?? Builders<T>.Filter.Empty;

    private SortDefinition<T> Sort => sort ?? new BsonDocument();

    public IMongoQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        var condition = Builders<T>.Filter.Where(predicate);
        return new MongoQuery<T>(Collection, filter == null ? condition : filter & condition, sort, skip, limit);
    }

    public IMongoListQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Ascending(Field(keySelector)), skip, limit);

    public IMongoListQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Descending(Field(keySelector)), skip, limit);

    public IMongoListQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Combine(Sort, Builders<T>.Sort.Ascending(Field(keySelector))), skip, limit);

    public IMongoListQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Combine(Sort, Builders<T>.Sort.Descending(Field(keySelector))), skip, limit);

    public IMongoQuery<T> Skip(int count) => new MongoQuery<T>(Collection, filter, sort, count, limit);

    public IMongoQuery<T> Take(int count) => new MongoQuery<T>(Collection, filter, sort, skip, count);

    // Marketing (issue 7)
    public IMongoListQuery<T> SortByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => OrderByDescending(keySelector);

    public IMongoListQuery<T> Limit(int count) => new MongoListQuery<T>(Collection, filter, sort, skip, count);

    public Task<List<T>> ToListAsync() => Find().ToListAsync();

    public async Task<T?> FetchAsync() => await FirstOrDefaultAsync();

    public async Task<TCollection> FetchAsync<TItem, TCollection>(bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new()
    {
        var result = new TCollection();
        result.AddRange((await ToListAsync()).Cast<TItem>());
        if (expectTotalCount)
            result.TotalRecordsCount = (int)await Collection.CountDocumentsAsync(Filter);
        return result;
    }

    public async Task<T?> FirstOrDefaultAsync() => await Find().Limit(1).FirstOrDefaultAsync();

    public Task<bool> AnyAsync() => Find().Limit(1).AnyAsync();

    public Task<long> CountAsync()
        => Collection.CountDocumentsAsync(Filter, new CountOptions { Skip = skip, Limit = limit });

    public IQueryable<T> AsQueryable()
        => filter == null ? Collection.AsQueryable() : Collection.AsQueryable().Where(_ => filter.Inject());

    public Task InsertAsync(T entity) => Collection.InsertOneAsync(entity);

    public Task<UpdateResult> UpdateAsync(Func<UpdateDefinitionBuilder<T>, UpdateDefinition<T>> update)
        => Collection.UpdateManyAsync(Filter, update(Builders<T>.Update));

    public Task<DeleteResult> DeleteAsync() => Collection.DeleteManyAsync(Filter);

    public Task<DeleteResult> DeleteManyAsync() => DeleteAsync();

    public Task<ReplaceOneResult> ReplaceAsync(T entity, bool upsert = false)
    {
        // An upsert saves a new entity: one with an empty id gets a new id first, as an insert gives it.
        var idMap = BsonClassMap.LookupClassMap(typeof(T)).IdMemberMap;
        if (upsert && idMap?.IdGenerator != null && idMap.IdGenerator.IsEmpty(idMap.Getter(entity!)))
            idMap.Setter(entity!, idMap.IdGenerator.GenerateId(Collection, entity!));
        var id = entity.ToBsonDocument()["_id"];
        return Collection.ReplaceOneAsync(new BsonDocument("_id", id), entity, new ReplaceOptions { IsUpsert = upsert });
    }

    // Platform services (issue 11)
    public async Task<TCollection> FetchAsync<TItem, TCollection>(int pageIndex, int pageSize, bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new()
        => await ((MongoQuery<T>)Skip(pageIndex * pageSize).Take(pageSize)).FetchAsync<TItem, TCollection>(expectTotalCount);

    public Task InsertOneAsync(T entity) => InsertAsync(entity);

    public Task<DeleteResult> DeleteOneAsync() => Collection.DeleteOneAsync(Filter);

    public Task<UpdateResult> IncrementAsync<TField>(Expression<Func<T, TField>> field, TField amount)
        => Collection.UpdateManyAsync(Filter, Builders<T>.Update.Inc(field, amount));

    public IMongoQuery<T> Query(IDictionary<string, object> fields)
    {
        var classMap = BsonClassMap.LookupClassMap(typeof(T));
        var document = new BsonDocument();
        foreach (var (key, value) in fields)
        {
            var member = classMap.AllMemberMaps.FirstOrDefault(m => m.ElementName == key)
                         ?? classMap.AllMemberMaps.Single(m => string.Equals(m.MemberName, key, StringComparison.OrdinalIgnoreCase));
            var holder = new BsonDocument();
            using (var writer = new BsonDocumentWriter(holder))
            {
                writer.WriteStartDocument();
                writer.WriteName("v");
                member.GetSerializer().Serialize(BsonSerializationContext.CreateRoot(writer), value);
                writer.WriteEndDocument();
            }
            document[member.ElementName] = holder["v"];
        }
        FilterDefinition<T> condition = document;
        return new MongoQuery<T>(Collection, filter == null ? condition : filter & condition, sort, skip, limit);
    }

    public IMongoSelection<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
        => new MongoSelection<TResult>(Find().Project(selector));

    private sealed class MongoSelection<TResult>(IFindFluent<T, TResult> find) : IMongoSelection<TResult>
    {
        public Task<List<TResult>> FirstAsync() => find.Limit(1).ToListAsync();
    }

    // Accounts (issue 3)
    public async Task<T?> FirstOrDefaultAsync(FilterDefinition<T> filter)
        => await Collection.Find(Filter & filter).Sort(Sort).Skip(skip).Limit(1).FirstOrDefaultAsync();

    public Task<UpdateResult> SetAsync<TField>(Expression<Func<T, TField>> field, TField value)
        => UpdateAsync(update => update.Set(field, value));

    private IFindFluent<T, T> Find()
    {
        var find = Collection.Find(Filter);
        if (sort != null) find = find.Sort(sort);
        if (skip != null) find = find.Skip(skip);
        if (limit != null) find = find.Limit(limit);
        return find;
    }

    private static FieldDefinition<T> Field<TKey>(Expression<Func<T, TKey>> keySelector)
        => new ExpressionFieldDefinition<T>(keySelector);
}

/// <summary>A sorted or limited query: FetchAsync() returns every match, in order.</summary>
public class MongoListQuery<T>(
    IMongoCollection<T> collection,
    FilterDefinition<T>? filter = null,
    SortDefinition<T>? sort = null,
    int? skip = null,
    int? limit = null) : MongoQuery<T>(collection, filter, sort, skip, limit), IMongoListQuery<T>
{
    public new Task<List<T>> FetchAsync() => ToListAsync();

    Task<T?> IMongoQuery<T>.FetchAsync() => base.FetchAsync();
}
