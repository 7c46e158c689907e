/*
 * Plain data for a product feed and its billing settings, with no behaviour.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product feed channel that a merchant owns.</summary>
public class ProductFeed
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public ProductFeedType FeedType { get; set; }

    public ProductFeedStatus Status { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Created with the feed, so BillingConfig is non-null by default; its IsActive is separate
    /// from the feed's own IsActive.
    /// </summary>
    public ProductFeedBillingConfig BillingConfig { get; set; } = new();

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class ProductFeedBillingConfig
{
    public bool IsActive { get; set; }
}
