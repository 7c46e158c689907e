using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Data.Platform.Helpers;
using TorroZo.Common.Infrastructure;
using TorroZo.Data;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Data.Platform.Storage;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Products;

public class TierPriceRepository(PlatformDb dbCentre, IAppConfig appConfig) : PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<PriceCollection> GetTierPricesAsync(PriceQuery priceQuery)
    {
        // Only active tiers, of the query's product when it names one, in ascending order of
        // LowestRange, so the tier with the smallest quantity comes first. If none match, the
        // collection is empty.
        var tierPrices = DbCentre.ProductTierPrices.Where(p => p.Status == DbRecordStatus.Active);
        if (priceQuery.ProductId.HasValue)
            tierPrices = tierPrices.Where(p => p.ProductId == priceQuery.ProductId.Value);
        var pricesList =
            await tierPrices.OrderBy(p => p.LowestRange)
                .ToListAsync();
        var prices = new PriceCollection();
        prices.AddRange(pricesList);
        return prices;
    }

}
