/*
 * Stores and reads website records with soft deletion: reads return only Alive sites, and
 * DeleteAsync marks a site Inactive instead of removing it. Sites can be found by ID, by owning
 * merchant, or by the root domain name of their default domain.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Websites;

/// <summary>
/// Repository for Site CRUD operations
/// </summary>
public class SiteRepository : PlatformDbRepository
{
    public SiteRepository(
        PlatformDb dbCentre,
        IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<Website?> GetSiteByFqdnAsync(string fqdn)
    {
        // A null or empty name throws. A name made only of spaces passes this check and is queried
        // as an empty string after trimming.
        if (fqdn.IsNullOrEmpty())
            throw new ArgumentNullException(nameof(fqdn));
        
        // The input is lowercased and trimmed before comparison, so " Shop " is looked up as
        // "shop". A stored RootDomainName matches only if it is held in that form.
        fqdn = fqdn.ToLower().Trim();

        // The null check excludes sites with no default domain before their root name is read.
        return await DbCentre.Sites.Where(s => s.DefaultDomain != null &&
                                               s.DefaultDomain.RootDomainName == fqdn &&
                                               s.Status == EntityStatus.Alive)
            .FetchAsync();
    }

    /// <summary>
    /// Get a site by ID
    /// </summary>
    public async Task<Website> GetByIdAsync(DbObjectId siteId)
    {
        return await DbCentre.Sites
            .Where(s => s.Id == siteId && s.Status == EntityStatus.Alive)
            .FetchAsync();
    }

    /// <summary>
    /// Create a new site
    /// </summary>
    public async Task<Website> CreateAsync(Website website)
    {
        // Any existing ID, status and timestamps are overwritten, so a created site always starts
        // Alive with fresh timestamps.
        website.Id = DbObjectId.NewId();
        website.CreatedOnUtc = DateTime.UtcNow;
        website.UpdatedOnUtc = DateTime.UtcNow;
        website.Status = EntityStatus.Alive;

        await DbCentre.Sites.ReplaceAsync(item: website, upsert: true);
        return website;
    }

    /// <summary>
    /// Update an existing site
    /// </summary>
    public async Task<Website> UpdateAsync(Website website)
    {
        website.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.Sites.ReplaceAsync(item: website, upsert: true);
        return website;
    }

    /// <summary>
    /// Delete a site (soft delete)
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId siteId)
    {
        // The Alive filter hides unknown or already inactive sites, giving false when the lookup
        // yields null.
        var website = await GetByIdAsync(siteId);
        if (website == null)
            return false;

        website.Status = EntityStatus.Inactive;
        website.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.Sites.ReplaceAsync(item: website, upsert: true);
        return true;
    }

    /// <summary>
    /// Get all sites for a specific merchant
    /// </summary>
    public async Task<List<Website>> GetByMerchantIdAsync(DbObjectId merchantId, int limit = 20)
    {
        // Returns at most limit (default 20) Alive sites owned by the merchant, newest update
        // first.
        var result = await DbCentre.Sites
            .Where(s => s.OwnerMerchantId == merchantId && s.Status == EntityStatus.Alive)
            .OrderByDescending(s => s.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();

        // Callers always get a list, possibly empty.
        return result ?? new List<Website>();

    }
}
