/*
 * Builds MongoDB reads and writes as immutable query values: each Where, Query, OrderBy, ThenBy,
 * Skip or Take returns a new MongoQuery or MongoListQuery carrying the filter, sort, skip and
 * limit gathered so far. Nothing is sent to the server until a terminal call such as ToListAsync,
 * CountAsync, UpdateAsync or DeleteAsync runs. Reads pass through Find, which turns that state
 * into a find, or into an aggregation when a sort key is computed rather than a stored field.
 * Updates and deletes use only the filter, while ReplaceAsync matches on the entity's own _id.
 */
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
    /// <summary>
    /// Exposed so that writers outside this class, such as InsertManyAsync, can reach the same
    /// collection.
    /// </summary>
    public IMongoCollection<T> Collection { get; } = collection;

    /// <summary>
    /// A null filter means no condition. This form serves driver calls that require a filter, while
    /// the nullable field itself lets And and AggregateAsync tell whether any condition was set.
    /// </summary>
    private FilterDefinition<T> Filter => filter ?? Builders<T>.Filter.Empty;

    /// <summary>
    /// An empty document renders as no sort, so ThenBy on an unsorted query starts the sort with
    /// its own key.
    /// </summary>
    private SortDefinition<T> Sort => sort ?? new BsonDocument();

    /// <summary>
    /// The driver translates the lambda into a server-side filter, and successive Where calls are
    /// ANDed through And.
    /// </summary>
    public IMongoQuery<T> Where(Expression<Func<T, bool>> predicate) => And(Builders<T>.Filter.Where(predicate));

    /// <summary>This query narrowed further by the condition.</summary>
    private MongoQuery<T> And(FilterDefinition<T> condition)
        => new(Collection, filter == null ? condition : filter & condition, sort, skip, limit);

    /// <summary>
    /// Replaces any earlier sort rather than appending to it. ThenBy is the way to add further
    /// keys.
    /// </summary>
    public IMongoListQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Ascending(Field(keySelector)), skip, limit);

    public IMongoListQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Descending(Field(keySelector)), skip, limit);

    /// <summary>
    /// Appends to the current sort, so OrderBy(a =&gt; a.Name).ThenBy(a =&gt; a.Price) sorts by
    /// Name, then by Price among equal names.
    /// </summary>
    public IMongoListQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Combine(Sort, Builders<T>.Sort.Ascending(Field(keySelector))), skip, limit);

    public IMongoListQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        => new MongoListQuery<T>(Collection, filter, Builders<T>.Sort.Combine(Sort, Builders<T>.Sort.Descending(Field(keySelector))), skip, limit);

    /// <summary>
    /// Skip and Take keep the sort, so paging after OrderBy pages the sorted order. A second Skip
    /// replaces the first instead of adding to it.
    /// </summary>
    public IMongoQuery<T> Skip(int count) => new MongoQuery<T>(Collection, filter, sort, count, limit);

    public IMongoQuery<T> Take(int count) => new MongoQuery<T>(Collection, filter, sort, skip, count);

    public IMongoListQuery<T> SortByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => OrderByDescending(keySelector);

    public IMongoListQuery<T> Limit(int count) => new MongoListQuery<T>(Collection, filter, sort, skip, count);

    public Task<List<T>> ToListAsync() => Find().ToListAsync();

    public async Task<T?> FetchAsync() => await FirstOrDefaultAsync();

    public async Task<TCollection> FetchAsync<TItem, TCollection>(bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new()
    {
        var result = new TCollection();
        // Cast throws if a stored T is not a TItem.
        result.AddRange((await ToListAsync()).Cast<TItem>());
        // The total counts every match of the filter, ignoring skip and limit, so it is the size
        // of the whole result that a page is cut from.
        if (expectTotalCount)
            result.TotalRecordsCount = (int)await Collection.CountDocumentsAsync(Filter);
        return result;
    }

    /// <summary>
    /// Find(1) caps the read at one document but keeps the sort and skip, so this returns the first
    /// match after the skip.
    /// </summary>
    public async Task<T?> FirstOrDefaultAsync() => await Find(1).FirstOrDefaultAsync();

    public Task<bool> AnyAsync() => Find(1).AnyAsync();

    /// <summary>
    /// Unlike FetchAsync's total, this count honours skip and limit. For example, 10 matches with
    /// Skip(8) count 2.
    /// </summary>
    public Task<long> CountAsync()
        => Collection.CountDocumentsAsync(Filter, new CountOptions { Skip = skip, Limit = limit });

    /// <summary>
    /// Inject embeds the built filter inside a LINQ predicate, so further LINQ operators run on the
    /// filtered set.
    /// </summary>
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
        // An id is generated only on upsert, only when the class map has an id generator, and only
        // when that generator reads the current id as empty.
        if (upsert && idMap?.IdGenerator != null && idMap.IdGenerator.IsEmpty(idMap.Getter(entity!)))
            idMap.Setter(entity!, idMap.IdGenerator.GenerateId(Collection, entity!));
        // The _id is read from the entity's serialized form, so the match uses the same BSON value
        // that is stored.
        var id = entity.ToBsonDocument()["_id"];
        return Collection.ReplaceOneAsync(new BsonDocument("_id", id), entity, new ReplaceOptions { IsUpsert = upsert });
    }

    /// <summary>
    /// Pages are counted from zero. For example, pageIndex 2 with pageSize 10 skips 20 documents
    /// and takes 10.
    /// </summary>
    public async Task<TCollection> FetchAsync<TItem, TCollection>(int pageIndex, int pageSize, bool expectTotalCount = false)
        where TCollection : EntityCollection<TItem>, new()
        => await Skip(pageIndex * pageSize).Take(pageSize).FetchAsync<TItem, TCollection>(expectTotalCount);

    public Task InsertOneAsync(T entity) => InsertAsync(entity);

    /// <summary>
    /// DeleteOne removes at most one matching document.
    /// </summary>
    public Task<DeleteResult> DeleteOneAsync() => Collection.DeleteOneAsync(Filter);

    public Task<UpdateResult> IncrementAsync<TField>(Expression<Func<T, TField>> field, TField amount)
        => Collection.UpdateManyAsync(Filter, Builders<T>.Update.Inc(field, amount));

    public IMongoQuery<T> Query(IDictionary<string, object> fields)
    {
        // The keys may be stored element names or, case-insensitively, class member names. Single
        // throws when neither matches or when more than one member name does.
        var classMap = BsonClassMap.LookupClassMap(typeof(T));
        var document = new BsonDocument();
        foreach (var (key, value) in fields)
        {
            var member = classMap.AllMemberMaps.FirstOrDefault(m => m.ElementName == key)
                         ?? classMap.AllMemberMaps.Single(m => string.Equals(m.MemberName, key, StringComparison.OrdinalIgnoreCase));
            // Each value is written with its member's serializer so that it compares as it is
            // stored. A BsonDocumentWriter can only write inside a document, hence the wrapper
            // element "v".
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
        // All keys go into one document, so every pair must match, and the result is ANDed with
        // the existing filter.
        return And(document);
    }

    /// <summary>
    /// The projection runs after the filter, sort, skip and limit.
    /// </summary>
    public IMongoSelection<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
        => new MongoSelection<TResult>(Collection.Find(Filter).Sort(Sort).Skip(skip).Limit(limit).Project(selector));

    private sealed class MongoSelection<TResult>(IFindFluent<T, TResult> find) : IMongoSelection<TResult>
    {
        /// <summary>
        /// Returns a list holding at most one result.
        /// </summary>
        public Task<List<TResult>> FirstAsync() => find.Limit(1).ToListAsync();
    }

    public Task<T?> FirstOrDefaultAsync(FilterDefinition<T> filter) => And(filter).FirstOrDefaultAsync();

    public Task<UpdateResult> SetAsync<TField>(Expression<Func<T, TField>> field, TField value)
        => UpdateAsync(update => update.Set(field, value));

    public Task<List<TResult>> AggregateAsync<TResult>(IEnumerable<IDictionary<string, object>> stages)
    {
        var pipeline = Collection.Aggregate();
        // Only the filter carries into the pipeline; the stages given are appended after it, in
        // order.
        if (filter != null) pipeline = pipeline.Match(filter);
        return stages.Aggregate(pipeline.As<BsonDocument>(), (p, stage) => p.AppendStage<BsonDocument>(new BsonDocument(stage)))
            .As<TResult>().ToListAsync();
    }

    /// <summary>The matches in order, after skip, at most take of them (else at most the query's limit).</summary>
    private IAsyncCursorSource<T> Find(int? take = null)
    {
        // An explicit take overrides the query's own limit.
        take ??= limit;
        // The driver reads a limit of 0 as no limit; Take(0), as in LINQ, asks for nothing.
        if (take == 0) return Collection.Find(new BsonDocument("_id", new BsonDocument("$in", new BsonArray())));
        // The sort is rendered to a document so that its field names can be inspected for computed
        // keys.
        var order = sort?.Render(new RenderArgs<T>(Collection.DocumentSerializer, Collection.Settings.SerializerRegistry));
        // A single computed key sends the whole sort through the aggregation path.
        if (order != null && order.Names.Any(ComputedKey.Is))
            return Aggregate(order, take);
        var find = Collection.Find(Filter);
        if (order != null) find = find.Sort(order);
        if (skip != null) find = find.Skip(skip);
        if (take != null) find = find.Limit(take);
        return find;
    }

    /// <summary>
    /// A sort on computed keys, which a find cannot do, runs as an aggregation: each key's value
    /// is added to the matches under a field of its own, sorted on, and projected away again.
    /// </summary>
    private IAsyncCursorSource<T> Aggregate(BsonDocument order, int? take)
    {
        var keys = new BsonDocument();
        var sortBy = new BsonDocument();
        foreach (var element in order)
        {
            var name = element.Name;
            if (ComputedKey.Is(name))
            {
                // Each computed key gets a numbered helper field. For example, a sort of {Name: 1,
                // <computed>: -1} becomes keys {_sortKey0: <expr>} and sortBy {Name: 1, _sortKey0:
                // -1}.
                keys.Add("_sortKey" + keys.ElementCount, ComputedKey.Value(name));
                name = keys.GetElement(keys.ElementCount - 1).Name;
            }
            sortBy.Add(name, element.Value);
        }
        // $addFields runs before $sort so that the sort sees the computed values.
        var pipeline = Collection.Aggregate().Match(Filter).AppendStage<T>(new BsonDocument("$addFields", keys)).Sort(sortBy);
        if (skip != null) pipeline = pipeline.Skip(skip.Value);
        if (take != null) pipeline = pipeline.Limit(take.Value);
        // Projecting the helper fields out with 0 leaves documents that still deserialize as T.
        return pipeline.AppendStage<T>(new BsonDocument("$project", new BsonDocument(keys.Names.Select(n => new BsonElement(n, 0)))));
    }

    /// <summary>A sort key: the stored field it names, or else a key computed from the document.</summary>
    private static FieldDefinition<T> Field<TKey>(Expression<Func<T, TKey>> keySelector)
        => ComputedKey.IsStoredField(keySelector.Body)
            ? new ExpressionFieldDefinition<T>(keySelector)
            : new ComputedKey.Of<TKey>(keySelector);

    /// <summary>
    /// A sort key computed from the document, such as a => a.Threshold - a.Balance. It renders as
    /// a field name that carries the aggregation expression for its value, which Find turns into
    /// an aggregation; it never reaches the server as a name.
    /// </summary>
    private static class ComputedKey
    {
        private const string Prefix = "\u0001computed:";

        /// <summary>
        /// Ordinal comparison, so only the exact marker counts.
        /// </summary>
        public static bool Is(string name) => name.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// Wrapping the JSON as the value of v lets BsonDocument.Parse read any expression, not
        /// only a document.
        /// </summary>
        public static BsonValue Value(string name) => BsonDocument.Parse("{ v: " + name[Prefix.Length..] + " }")["v"];

        public static bool IsStoredField(Expression body)
        {
            // Conversions are peeled off first, so a => (object)a.Price still counts as a stored
            // field.
            while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert)
                body = convert.Operand;
            // Member chains such as a.Address.City are walked down. Only a chain that ends at the
            // lambda's parameter counts as stored, so a => a.Price * 2 is computed.
            while (body is MemberExpression member)
                body = member.Expression!;
            return body is ParameterExpression;
        }

        public sealed class Of<TKey>(Expression<Func<T, TKey>> key) : FieldDefinition<T>
        {
            /// <summary>
            /// The driver renders the lambda into aggregation JSON, and the marker is prefixed so
            /// that Find can recognise the key.
            /// </summary>
            public override RenderedFieldDefinition Render(RenderArgs<T> args)
                => new(Prefix + new ExpressionAggregateExpressionDefinition<T, TKey>(key).Render(args).ToJson());
        }
    }
}

/// <summary>A sorted or limited query: FetchAsync() returns every match, in order.</summary>
public class MongoListQuery<T>(
    IMongoCollection<T> collection,
    FilterDefinition<T>? filter = null,
    SortDefinition<T>? sort = null,
    int? skip = null,
    int? limit = null) : MongoQuery<T>(collection, filter, sort, skip, limit), IMongoListQuery<T>
{
    /// <summary>
    /// Hides MongoQuery's first-match FetchAsync. Called on a MongoListQuery, it returns every
    /// match with its sort, skip and limit.
    /// </summary>
    public new Task<List<T>> FetchAsync() => ToListAsync();

    /// <summary>
    /// Code that holds this object as an IMongoQuery&lt;T&gt; still gets the first match, through
    /// the base method.
    /// </summary>
    Task<T?> IMongoQuery<T>.FetchAsync() => base.FetchAsync();
}
