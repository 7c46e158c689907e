using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Helpers;

public partial class ProductPerformanceQueryBuilder
{
    /// <summary>
    /// The plain path's filters, on the performance record alone: the sales channel and the website
    /// (keys of their performance maps, as on the aggregation path), then the page, as the
    /// aggregation path takes it. The record holds no product dates or prices, so those filters
    /// narrow only the joined path.
    /// </summary>
    private IMongoQuery<ProductPerformance> ApplyBasicFilters(IMongoQuery<ProductPerformance> dbQuery, ProductQuery query)
    {
        if (query.SalesChannelId.IsNotNullOrEmpty())
        {
            var salesChannelKey = (string)query.SalesChannelId!.Value;
            dbQuery = dbQuery.Where(pp => pp.SalesChannelPerformances!.ContainsKey(salesChannelKey));
        }

        if (query is SiteProductQuery siteProductQuery && siteProductQuery.WebsiteId.IsNotNullOrEmpty())
        {
            var websiteKey = (string)siteProductQuery.WebsiteId!.Value;
            dbQuery = dbQuery.Where(pp => pp.WebsitePerformances!.ContainsKey(websiteKey));
        }

        if (query.PageSize > 0)
            dbQuery = dbQuery.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);

        return dbQuery;
    }
}
