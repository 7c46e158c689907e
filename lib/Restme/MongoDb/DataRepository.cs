using MongoDB.Driver;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Restme.MongoDb;

/// <summary>The base of every repository: the database it works on and the configuration it logs to.</summary>
public abstract class DataRepository<TDbCentre>(TDbCentre dbCentre, IAppConfig appConfig) where TDbCentre : DbCentre
{
    protected TDbCentre DbCentre { get; } = dbCentre;

    protected IAppConfig AppConfig { get; } = appConfig;

    // OmniChannel (issue 8)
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
