using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>
/// A place where a merchant sells (its store, a marketplace, a till), with what its order and
/// stock synchronisation do and the totals it has sold. The sales channel repositories of
/// TorroZo.Data.Platform.Biz.Sales and TorroZo.Data.Platform.OmniChannel both keep it, and the Biz
/// OmniChannel repository, which names the collection "enhanced_sales_channels"; the DbCentre sets
/// SalesChannels and EnhancedSalesChannels reach the same one.
/// </summary>
[DbCollection("enhanced_sales_channels")]
public class SalesChannel
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public SalesChannelType ChannelType { get; set; }

    /// <summary>The marketplace the channel sells on, for a marketplace channel.</summary>
    public ProductFeedType? MarketplacePlatform { get; set; }

    public bool IsActive { get; set; }

    public EntityStatus Status { get; set; }

    public bool EnableOrderSync { get; set; }

    public bool EnableInventorySync { get; set; }

    public SalesChannelSyncSettings SyncSettings { get; set; } = new();

    public SalesChannelIntegrationSettings IntegrationSettings { get; set; } = new();

    public int TotalOrders { get; set; }

    public decimal TotalRevenue { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>How a channel synchronises; LastSyncUtc is when it last did.</summary>
public class SalesChannelSyncSettings
{
    public DateTime? LastSyncUtc { get; set; }
}

/// <summary>How the platform reaches the channel's own system.</summary>
public class SalesChannelIntegrationSettings
{
    public string? ApiEndpoint { get; set; }
}

/// <summary>
/// What GetSalesChannelsAsync filters on: the owner merchant, the channel type and the active
/// flag; Sort is "name asc" (the default) or "name desc", PageIndex counts from zero.
/// </summary>
public class SalesChannelQuery : EntityQuery
{
    public DbObjectId? MerchantId { get; set; }

    public SalesChannelType? Type { get; set; }

    public bool? IsActive { get; set; }
}

public class SalesChannelCollection : EntityCollection<SalesChannel>
{
}
