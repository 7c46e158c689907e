namespace TorroZo.Common.Platform.Biz.Inventory;

/// <summary>A merchant's stock of a product (or one of its variants) at a location.</summary>
public class ProductStock
{
    public DbObjectId Id { get; set; }

    public DbObjectId ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId? LocationId { get; set; }

    public int Quantity { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class ProductStockQuery : EntityQuery
{
}

/// <summary>One page of stock records and how many records there are in all.</summary>
public class ProductStockCollection
{
    public List<ProductStock> Items { get; set; } = [];

    public int TotalCount { get; set; }
}
