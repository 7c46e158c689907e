using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// The stock of one product (or variant) that a merchant sets aside for one sales channel: how much
/// is allocated and how much of it is left, its thresholds, alerts and auto-restock settings. The
/// Biz repository names its collection "stock_allocations" and reserves units against
/// AllocatedQuantity by channel name and SKU; the DbCentre set reaches the same collection.
/// </summary>
[DbCollection("stock_allocations")]
public class SalesChannelStockAllocation
{
    public DbObjectId Id { get; set; }

    public DbObjectId MerchantId { get; set; }

    public DbObjectId SalesChannelId { get; set; }

    public string? SalesChannelName { get; set; }

    public DbObjectId ProductId { get; set; }

    /// <summary>Set only for an allocation of one variant of the product.</summary>
    public DbObjectId? ProductVariantId { get; set; }

    public string? ProductSku { get; set; }

    public SalesChannelStockAllocationType AllocationType { get; set; }

    public SalesChannelFulfillmentType FulfillmentType { get; set; }

    public StockAllocationStrategy AllocationStrategy { get; set; }

    public SalesChannelStockStatus StockStatus { get; set; }

    /// <summary>The quantity allocated to the channel.</summary>
    public decimal AllocationQuantity { get; set; }

    /// <summary>The quantity of the allocation that the channel still holds.</summary>
    public decimal CurrentAllocatedQuantity { get; set; }

    /// <summary>The share of the product's stock that the channel gets.</summary>
    public decimal AllocationPercentage { get; set; }

    public decimal MinimumStockThreshold { get; set; }

    public bool AlertsEnabled { get; set; }

    public List<string> Alerts { get; set; } = new();

    public bool AutoRestockEnabled { get; set; }

    public decimal AutoRestockThreshold { get; set; }

    public decimal AutoRestockQuantity { get; set; }

    public DateTime? LastRestockUtc { get; set; }

    /// <summary>Whether the stock status is one of those that call for a restock (not stored).</summary>
    [BsonIgnore]
    public bool NeedsRestocking => StockStatus is SalesChannelStockStatus.OutOfStock
        or SalesChannelStockStatus.AllocationExhausted or SalesChannelStockStatus.CriticalLow;

    /// <summary>Units allocated to the channel by SKU (Biz repository).</summary>
    public int AllocatedQuantity { get; set; }

    /// <summary>Units of AllocatedQuantity reserved for orders (Biz repository).</summary>
    public int ReservedQuantity { get; set; }

    /// <summary>Units allocated and not reserved (not stored).</summary>
    [BsonIgnore]
    public int AvailableQuantity => AllocatedQuantity - ReservedQuantity;

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>How an allocation's quantity is set.</summary>
public enum SalesChannelStockAllocationType
{
    Fixed,
    Percentage,
    Shared
}

/// <summary>Who fulfils the channel's orders.</summary>
public enum SalesChannelFulfillmentType
{
    Merchant,
    Marketplace,
    ThirdPartyLogistics,
    Dropship
}

/// <summary>How stock is spread across the channels.</summary>
public enum StockAllocationStrategy
{
    FixedQuantity,
    Percentage,
    Priority,
    Dynamic
}

public enum SalesChannelStockStatus
{
    InStock,
    LowStock,
    CriticalLow,
    OutOfStock,
    AllocationExhausted
}

public class SalesChannelStockAllocationCollection : EntityCollection<SalesChannelStockAllocation>
{
}
