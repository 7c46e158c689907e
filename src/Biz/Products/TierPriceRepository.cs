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
        // Only active tiers, in ascending order of LowestRange, so the tier with the smallest
        // quantity comes first. If none match, the collection is empty.
        var pricesList =
            await DbCentre.ProductTierPrices.Where(p => p.Status == DbRecordStatus.Active)
                .OrderBy(p => p.LowestRange)
                .ToListAsync();
        var prices = new PriceCollection();
        prices.AddRange(pricesList);
        return prices;
    }

}
