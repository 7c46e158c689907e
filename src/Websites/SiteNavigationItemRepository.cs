/*
 * Reads a site's navigation entries through the base repository's category lookup, typed as
 * SiteNavigationData, and returns them wrapped in a CategoryCollection.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Websites;

namespace TorroZo.Data.Platform.Websites;

/// <summary>
/// Repository for SiteNavigationItem CRUD operations
/// </summary>
public class SiteNavigationItemRepository : PlatformDbRepository
{
    public SiteNavigationItemRepository(
        PlatformDb dbCentre,
        IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get all site navigation items for a specific site
    /// </summary>
    public async Task<CategoryCollection<SiteNavigationData>> GetSiteNavigationItemsAsync(CategoryQuery query)
    {
        // No per-item callback is passed. The only step added here is turning the fetched
        // categories into the collection type.
        return await GetCategoriesAsync<SiteNavigationData>(
            query: query,
            callback: null,
            buildResponse: categories =>
            {
                // SetCategoryItems loads the fetched categories into the new collection, and that
                // collection becomes the method's result.
                var categoryCollection = new CategoryCollection<SiteNavigationData>();
                categoryCollection.SetCategoryItems(categories);
                return categoryCollection;
            });
    }
}
