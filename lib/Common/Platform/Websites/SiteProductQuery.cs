using TorroZo.Common.Platform.Biz.Products;

namespace TorroZo.Common.Platform.Websites;

/// <summary>A product query for one website: WebsiteId narrows to products sold there.</summary>
public class SiteProductQuery : ProductQuery
{
    public DbObjectId? WebsiteId { get; set; }
}
