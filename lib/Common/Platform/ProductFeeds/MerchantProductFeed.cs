/*
 * Plain data linking one merchant to one product feed, with sync timestamps, error counters and
 * charges; it holds no logic.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A merchant's subscription to a product feed, with its sync and usage figures.</summary>
public class MerchantProductFeed
{
    public DbObjectId Id { get; set; }

    public DbObjectId MerchantId { get; set; }

    public DbObjectId ProductFeedId { get; set; }

    /// <summary>
    /// Defaults to an empty string, so it is not null unless set to null.
    /// </summary>
    public string ProductFeedName { get; set; } = "";

    public ProductFeedType FeedType { get; set; }

    public ProductFeedStatus Status { get; set; }

    /// <summary>
    /// Null means no such time has been recorded.
    /// </summary>
    public DateTime? LastSuccessfulSyncUtc { get; set; }

    public DateTime? LastErrorUtc { get; set; }

    /// <summary>
    /// A run of errors in a row, unlike the running totals beside it.
    /// </summary>
    public int ConsecutiveErrorCount { get; set; }

    public int TotalProductsSynced { get; set; }

    public decimal CurrentMonthUsageCharges { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
