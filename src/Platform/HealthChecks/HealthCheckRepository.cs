/*
 * Runs two health probes against the platform database: a merchant count, and a filtered, ordered,
 * capped product query whose rows are wrapped in a ProductCollection.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Platform.HealthChecks;

public class HealthCheckRepository : PlatformDbRepository
{
    public HealthCheckRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    public async Task<bool> SelectQueryCheckAsync()
    {
        // A count is never negative, so this is true whenever the count query completes.
        return await DbCentre.Merchants.CountAsync() >= 0;
    }

    public async Task<ProductCollection> ComplexQueryCheckAsync()
    {
        // Active products from the last 30 days, highest Id first, capped at 100 rows.
        var results = await DbCentre.Products
            .Where(p => p.Status == Enums.RecordStatus.Active)
            .Where(p => p.CreatedOnUtc >= DateTime.UtcNow.AddDays(-30))
            .OrderByDescending(p => p.Id)
            .Take(100)
            .ToListAsync();
        var collection = new ProductCollection();
        collection.AddRange(results);
        return collection;
    }
}
