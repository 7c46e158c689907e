/*
 * Fetches aggregated product performance stats for a query, by default highest sales count first,
 * and logs any failure so callers get an empty collection instead of an exception.
 */
using System.Linq.Expressions;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Infrastructure;
using TorroZo.Data;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Data.Platform.Helpers;

namespace TorroZo.Data.Platform.Biz.Products;

public class ProductPerformanceRepository(PlatformDb dbCentre, IAppConfig appConfig) : PlatformDbRepository(dbCentre, appConfig)
{
    // --- Performance (aggregated stats) ---
    public async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery query)
    {
        // This writes the default into the caller's query object; ProductId desc breaks ties
        // between equal sales counts.
        if (query.Sort.IsNullOrEmpty()) query.Sort = "SalesCount desc, ProductId desc";
        try
        {
            return await DbCentre.ProductPerformances.CreateProductPerformanceQuery(DbCentre).ExecuteAsync(query);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex.Message, ex);
        }

        return new ProductPerformanceCollection();
    }
}
