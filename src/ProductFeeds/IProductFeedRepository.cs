using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository interface for managing product channel master data
/// </summary>
public interface IProductFeedRepository
{
    /// <summary>
    /// Creates a new product channel
    /// </summary>
    Task<ProductFeed> CreateAsync(ProductFeed channel);

    /// <summary>
    /// Updates an existing product channel
    /// </summary>
    Task<ProductFeed> UpdateAsync(ProductFeed channel);

    /// <summary>
    /// Deletes a product channel
    /// </summary>
    Task<bool> DeleteAsync(DbObjectId channelId);

    /// <summary>
    /// Gets a product channel by ID
    /// </summary>
    Task<ProductFeed?> GetByIdAsync(DbObjectId channelId);

    /// <summary>
    /// Gets all product channels
    /// </summary>
    Task<List<ProductFeed>> GetAllAsync();

    /// <summary>
    /// Gets all channels for a specific merchant
    /// </summary>
    Task<List<ProductFeed>> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets channels by type
    /// </summary>
    Task<List<ProductFeed>> GetByFeedTypeAsync(ProductFeedType channelType);

    /// <summary>
    /// Gets all active channels
    /// </summary>
    Task<List<ProductFeed>> GetActiveChannelsAsync();

    /// <summary>
    /// Gets channels by status
    /// </summary>
    Task<List<ProductFeed>> GetChannelsByStatusAsync(ProductFeedStatus status);

    /// <summary>
    /// Gets a specific channel by merchant and type
    /// </summary>
    Task<ProductFeed?> GetByMerchantAndTypeAsync(DbObjectId merchantId, ProductFeedType channelType);

    /// <summary>
    /// Searches channels by name
    /// </summary>
    Task<List<ProductFeed>> SearchChannelsAsync(string searchTerm, DbObjectId? merchantId = null);

    /// <summary>
    /// Gets channels for sync operations
    /// </summary>
    Task<List<ProductFeed>> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null);

    /// <summary>
    /// Gets total count of channels
    /// </summary>
    Task<long> GetTotalChannelsCountAsync();

    /// <summary>
    /// Gets count of active channels
    /// </summary>
    Task<long> GetActiveChannelsCountAsync();

    /// <summary>
    /// Gets channels grouped by type with counts
    /// </summary>
    Task<Dictionary<ProductFeedType, int>> GetFeedTypeDistributionAsync();

    /// <summary>
    /// Gets channel status distribution
    /// </summary>
    Task<Dictionary<ProductFeedStatus, int>> GetChannelStatusDistributionAsync();
}
