using TorroZo.Enums;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>
/// What the product performance queries filter on. Owner, statuses, categories and product ids
/// are fields of the product; the sales channel is a key of the performance record.
/// </summary>
public class ProductQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }

    public DbObjectId? SalesChannelId { get; set; }

    public RecordStatus[]? Statuses { get; set; }

    public DbObjectId[]? CategoryIds { get; set; }

    public DbObjectId[]? ProductIds { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public decimal? StockUnitPriceFrom { get; set; }

    public decimal? StockUnitPriceTo { get; set; }

    public bool? ExpectTotalCount { get; set; }
}

public class ProductCollection : EntityCollection<TorroZo.Biz.Products.Product>
{
}
