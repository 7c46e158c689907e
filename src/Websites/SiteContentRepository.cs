/*
 * Stores and reads site content records with soft deletion: every read filters on Alive status, so
 * records that DeleteAsync marks Inactive stop appearing. Create and update write the whole object
 * with an upsert after setting its timestamps. Delete reuses the ID lookup and then writes back
 * the changed status.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Websites;

/// <summary>
/// Repository for SiteContent CRUD operations
/// </summary>
public class SiteContentRepository : PlatformDbRepository
{
    public SiteContentRepository(
        PlatformDb dbCentre,
        IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get a site content by ID
    /// </summary>
    public async Task<SiteContent> GetSiteContentByIdAsync(DbObjectId contentId)
    {
        // A null or empty ID throws here instead of running a query.
        if (contentId.IsNullOrEmpty())
            throw new InvalidOperationException("Invalid site content id");

        return await DbCentre.SiteContents
            .Where(sc => sc.Id == contentId && sc.Status == EntityStatus.Alive)
            .FetchAsync();
    }

    /// <summary>
    /// Create a new site content
    /// </summary>
    public async Task<SiteContent> CreateAsync(SiteContent siteContent)
    {
        // Any ID already on the object is replaced, so CreateAsync always stores a new record, and
        // the caller reads the new ID from the returned instance.
        siteContent.Id = DbObjectId.NewId();
        siteContent.CreatedOnUtc = DateTime.UtcNow;
        siteContent.UpdatedOnUtc = DateTime.UtcNow;
        siteContent.Status = EntityStatus.Alive;

        await DbCentre.SiteContents.ReplaceAsync(item: siteContent, upsert: true);
        return siteContent;
    }

    /// <summary>
    /// Update an existing site content
    /// </summary>
    public async Task<SiteContent> UpdateAsync(SiteContent siteContent)
    {
        siteContent.UpdatedOnUtc = DateTime.UtcNow;
        // With the upsert, an object whose ID matches no stored record is inserted rather than
        // rejected.
        await DbCentre.SiteContents.ReplaceAsync(item: siteContent, upsert: true);
        return siteContent;
    }

    /// <summary>
    /// Delete a site content (soft delete)
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId contentId)
    {
        // The lookup finds only Alive records. An unknown or already deleted ID gives false when
        // the lookup yields null.
        var siteContent = await GetSiteContentByIdAsync(contentId);
        if (siteContent == null)
            return false;

        siteContent.Status = EntityStatus.Inactive;
        siteContent.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.SiteContents.ReplaceAsync(item: siteContent, upsert: true);
        return true;
    }

    /// <summary>
    /// Get all site content for a specific site
    /// </summary>
    public async Task<List<SiteContent>> GetBySiteIdAsync(DbObjectId siteId, int limit = 20)
    {
        // Returns at most limit Alive items for the site, most recently updated first.
        var result = await DbCentre.SiteContents
            .Where(sc => sc.SiteId == siteId && sc.Status == EntityStatus.Alive)
            .OrderByDescending(sc => sc.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();

        // Callers always get a list, possibly empty.
        return result ?? new List<SiteContent>();
    }
}
