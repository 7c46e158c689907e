using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository interface for managing merchant channel subscriptions and configurations
/// </summary>
public interface IMerchantProductFeedRepository
{
    /// <summary>
    /// Creates a new merchant channel subscription
    /// </summary>
    Task<MerchantProductFeed> CreateAsync(MerchantProductFeed merchantChannel);

    /// <summary>
    /// Updates an existing merchant channel subscription
    /// </summary>
    Task<MerchantProductFeed> UpdateAsync(MerchantProductFeed merchantChannel);

    /// <summary>
    /// Deletes a merchant channel subscription
    /// </summary>
    Task<bool> DeleteAsync(DbObjectId merchantChannelId);

    /// <summary>
    /// Gets a merchant channel subscription by ID
    /// </summary>
    Task<MerchantProductFeed?> GetByIdAsync(DbObjectId merchantChannelId);

    /// <summary>
    /// Gets all channel subscriptions for a merchant
    /// </summary>
    Task<List<MerchantProductFeed>> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets all merchants subscribed to a specific product channel
    /// </summary>
    Task<List<MerchantProductFeed>> GetByChannelAsync(DbObjectId channelId);

    /// <summary>
    /// Gets a specific merchant-channel subscription
    /// </summary>
    Task<MerchantProductFeed?> GetByMerchantAndChannelAsync(DbObjectId merchantId, DbObjectId channelId);

    /// <summary>
    /// Gets active subscriptions for a merchant
    /// </summary>
    Task<List<MerchantProductFeed>> GetActiveSubscriptionsAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets subscriptions by status
    /// </summary>
    Task<List<MerchantProductFeed>> GetByStatusAsync(ProductFeedStatus status);

    /// <summary>
    /// Gets subscriptions that need sync (last sync older than threshold)
    /// </summary>
    Task<List<MerchantProductFeed>> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null);

    /// <summary>
    /// Gets subscriptions with sync errors
    /// </summary>
    Task<List<MerchantProductFeed>> GetChannelsWithErrorsAsync();

    /// <summary>
    /// Gets subscriptions for billing period calculation
    /// </summary>
    Task<List<MerchantProductFeed>> GetChannelsForBillingAsync(DateTime billingPeriodEnd);

    /// <summary>
    /// Gets merchant channel distribution for analytics
    /// </summary>
    Task<Dictionary<ProductFeedType, int>> GetMerchantChannelDistributionAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets top performing channels for a merchant
    /// </summary>
    Task<List<MerchantProductFeed>> GetTopPerformingChannelsAsync(DbObjectId merchantId, int limit = 10);

    /// <summary>
    /// Gets total usage charges for a merchant in a period
    /// </summary>
    Task<decimal> GetTotalUsageChargesAsync(DbObjectId merchantId, DateTime? fromDate = null, DateTime? toDate = null);
}
