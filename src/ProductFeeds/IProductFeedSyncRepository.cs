using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository interface for managing product channel sync operations and analytics
/// </summary>
public interface IProductFeedSyncRepository
{
    /// <summary>
    /// Creates a new sync record
    /// </summary>
    Task<ProductFeedSync> CreateAsync(ProductFeedSync sync);

    /// <summary>
    /// Updates an existing sync record
    /// </summary>
    Task<ProductFeedSync> UpdateAsync(ProductFeedSync sync);

    /// <summary>
    /// Deletes a sync record
    /// </summary>
    Task<bool> DeleteAsync(DbObjectId syncId);

    /// <summary>
    /// Gets a sync record by ID
    /// </summary>
    Task<ProductFeedSync?> GetByIdAsync(DbObjectId syncId);

    /// <summary>
    /// Gets all sync records for a merchant
    /// </summary>
    Task<List<ProductFeedSync>> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets all sync records for a specific product
    /// </summary>
    Task<List<ProductFeedSync>> GetByProductAsync(DbObjectId productId);

    /// <summary>
    /// Gets all sync records for a specific channel
    /// </summary>
    Task<List<ProductFeedSync>> GetByChannelAsync(DbObjectId channelId);

    /// <summary>
    /// Gets the most recent sync record for a product-channel combination
    /// </summary>
    Task<ProductFeedSync?> GetByProductAndChannelAsync(DbObjectId productId, DbObjectId channelId);

    /// <summary>
    /// Gets all sync records for a merchant-channel subscription
    /// </summary>
    Task<List<ProductFeedSync>> GetByMerchantChannelAsync(DbObjectId merchantChannelId);

    /// <summary>
    /// Gets sync records by status
    /// </summary>
    Task<List<ProductFeedSync>> GetBySyncStatusAsync(ProductSyncStatus status);

    /// <summary>
    /// Gets failed sync records for retry processing
    /// </summary>
    Task<List<ProductFeedSync>> GetFailedSyncsAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets pending sync records for processing
    /// </summary>
    Task<List<ProductFeedSync>> GetPendingSyncsAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets sync records that need retry
    /// </summary>
    Task<List<ProductFeedSync>> GetSyncsRequiringRetryAsync();

    /// <summary>
    /// Gets recent sync activity for a merchant
    /// </summary>
    Task<List<ProductFeedSync>> GetRecentSyncsAsync(DbObjectId merchantId, DateTime since);

    /// <summary>
    /// Gets sync records for billing period calculation
    /// </summary>
    Task<List<ProductFeedSync>> GetSyncsForBillingAsync(DbObjectId merchantId, DateTime fromDate, DateTime toDate);

    /// <summary>
    /// Gets stale sync records older than threshold
    /// </summary>
    Task<List<ProductFeedSync>> GetStalesyncsAsync(TimeSpan maxAge);

    /// <summary>
    /// Bulk creates multiple sync records
    /// </summary>
    Task<List<ProductFeedSync>> CreateBatchAsync(List<ProductFeedSync> syncs);

    /// <summary>
    /// Bulk updates multiple sync records
    /// </summary>
    Task<List<ProductFeedSync>> UpdateBatchAsync(List<ProductFeedSync> syncs);

    /// <summary>
    /// Bulk updates sync status for multiple records
    /// </summary>
    Task<int> BulkUpdateStatusAsync(List<DbObjectId> syncIds, ProductSyncStatus newStatus);

    /// <summary>
    /// Gets sync status distribution for analytics
    /// </summary>
    Task<Dictionary<ProductSyncStatus, int>> GetSyncStatusDistributionAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets sync channel distribution for analytics
    /// </summary>
    Task<Dictionary<ProductFeedType, int>> GetSyncChannelDistributionAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets top error-prone products for analytics
    /// </summary>
    Task<List<ProductFeedSync>> GetTopErrorProneProductsAsync(DbObjectId merchantId, int limit = 10);

    /// <summary>
    /// Gets average sync time for performance monitoring
    /// </summary>
    Task<double> GetAverageSyncTimeAsync(DbObjectId? merchantId = null, ProductFeedType? channelType = null);

    /// <summary>
    /// Gets total sync count for a period
    /// </summary>
    Task<long> GetTotalSyncCountAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null);

    /// <summary>
    /// Gets sync success rate for a period
    /// </summary>
    Task<double> GetSyncSuccessRateAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null);
}
