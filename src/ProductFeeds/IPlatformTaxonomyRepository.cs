using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Stores versioned snapshots of each platform's category taxonomy; history is kept rather than
/// overwritten.
/// </summary>
public interface IPlatformTaxonomyRepository
{
    /// <summary>
    /// Retrieves the most recent taxonomy data for a platform
    /// </summary>
    /// <param name="platform">The platform type to fetch taxonomy for</param>
    /// <returns>Latest platform taxonomy data if found, null otherwise</returns>
    Task<ProductFeedPlatformTaxonomy> GetLatestTaxonomyAsync(ProductFeedType platform);

    /// <summary>
    /// Saves new taxonomy data for a platform
    /// </summary>
    /// <param name="taxonomy">Taxonomy data to save</param>
    Task SaveTaxonomyAsync(ProductFeedPlatformTaxonomy taxonomy);

    /// <summary>
    /// Retrieves taxonomy history for a platform
    /// </summary>
    /// <param name="platform">Platform to fetch history for</param>
    /// <param name="limit">Maximum number of historic records to retrieve</param>
    /// <returns>List of taxonomy history records</returns>
    Task<List<ProductFeedPlatformTaxonomy>> GetTaxonomyHistoryAsync(ProductFeedType platform, int limit = 10);
}
