using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Restme.MongoDb;

/// <summary>The base of every repository: the database it works on and the configuration it logs to.</summary>
public abstract class DataRepository<TDbCentre>(TDbCentre dbCentre, IAppConfig appConfig) where TDbCentre : DbCentre
{
    protected TDbCentre DbCentre { get; } = dbCentre;

    protected IAppConfig AppConfig { get; } = appConfig;

    /// <summary>
    /// The categories that the query picks (see CategoryQuery), each handed to the callback when
    /// one is given, then turned into the answer by buildResponse.
    /// </summary>
    protected async Task<CategoryCollection<T>> GetCategoriesAsync<T>(CategoryQuery query,
        Action<Category<T>>? callback, Func<List<Category<T>>, CategoryCollection<T>> buildResponse)
        where T : CategoryData
    {
        var categories = DbCentre.GetQuery<Category<T>>();
        if (query.OwnerMerchantId.HasValue)
            categories = categories.Where(c => c.OwnerMerchantId == query.OwnerMerchantId);
        if (!string.IsNullOrEmpty(query.Purpose))
            categories = categories.Where(c => c.Purpose == query.Purpose);
        if (query.ParentId.HasValue)
            categories = categories.Where(c => c.ParentId == query.ParentId);
        categories = categories.OrderBy(c => c.SortOrder);
        if (query.PageSize > 0)
            categories = categories.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);

        var found = await categories.ToListAsync();
        if (callback != null)
            found.ForEach(callback);
        return buildResponse(found);
    }

    /// <summary>
    /// The entities of T's collection that match the filter, in the order sortBy gives (when
    /// given), at most limit of them (when given).
    /// </summary>
    protected Task<List<T>> GetCollectionAsync<T>(FilterDefinition<T> filter, Func<SortDefinition<T>>? sortBy = null, int? limit = null)
    {
        var find = DbCentre.GetCollection<T>().Find(filter);
        if (sortBy != null) find = find.Sort(sortBy());
        if (limit != null) find = find.Limit(limit);
        return find.ToListAsync();
    }
}
