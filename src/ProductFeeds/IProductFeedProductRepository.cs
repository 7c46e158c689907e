using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository interface for managing product channel products synced to channels
/// </summary>
public interface IProductFeedProductRepository
{
    /// <summary>
    /// Creates a new channel product
    /// </summary>
    Task<ProductFeedProduct> CreateAsync(ProductFeedProduct product);

    /// <summary>
    /// Updates an existing channel product
    /// </summary>
    Task<ProductFeedProduct> UpdateAsync(ProductFeedProduct product);

    /// <summary>
    /// Deletes a channel product
    /// </summary>
    Task<bool> DeleteAsync(DbObjectId productId);

    /// <summary>
    /// Gets a channel product by ID
    /// </summary>
    Task<ProductFeedProduct?> GetByIdAsync(DbObjectId productId);

    /// <summary>
    /// Gets all products for a specific merchant channel
    /// </summary>
    Task<List<ProductFeedProduct>> GetByChannelAsync(DbObjectId channelId);

    /// <summary>
    /// Gets active products for a channel
    /// </summary>
    Task<List<ProductFeedProduct>> GetActiveProductsByChannelAsync(DbObjectId channelId);

    /// <summary>
    /// Gets a specific product for a channel by internal product ID
    /// </summary>
    Task<ProductFeedProduct?> GetByChannelAndProductAsync(DbObjectId channelId, DbObjectId productId);

    /// <summary>
    /// Gets products by sync status
    /// </summary>
    Task<List<ProductFeedProduct>> GetByStatusAsync(ProductFeedProductStatus status);

    /// <summary>
    /// Gets products for a merchant on a platform
    /// </summary>
    Task<IEnumerable<ProductFeedProduct>> GetProductsByMerchantAsync(DbObjectId merchantId, ProductFeedType platform, int maxProducts = 100);
    /// <summary>
    /// Both dates are required, so callers must always give a bounded window for the sync history.
    /// </summary>
    Task<List<ProductFeedSync>> GetSyncHistoryAsync(DbObjectId productId, ProductFeedType platform, DateTime fromDate, DateTime toDate);
}
