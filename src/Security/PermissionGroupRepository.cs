using TorroZo.Common.Platform.Security;
using TorroZo.Restme.Abstractions;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Security;

/// <summary>
/// Repository implementation for PermissionGroup entity with MongoDB persistence and optional caching.
/// </summary>
public class PermissionGroupRepository : PlatformDbRepository
{
    // cache provider is accessed dynamically via AppConfig.Cache when needed
    private const string CacheKeyPrefix  = "permission_group:";
    private const string CacheKeyAllActive = "permission_groups:all_active";
    private const string CacheKeyByCode    = "permission_group:code:";
    /// <summary>
    /// 900 seconds is 15 minutes, shared by all entries written here except the 1-second expiry
    /// writes.
    /// </summary>
    private const int CacheTtlSeconds      = 900; // 15 minutes

    public PermissionGroupRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    /// <summary>
    /// Get a PermissionGroup by ID.
    /// Uses cache lookup: check cache -> if miss, load from DB -> cache result.
    /// </summary>
    public async Task<PermissionGroup?> GetByIdAsync(DbObjectId id)
    {
        // The provider is looked up on every call, not held in a field. A null result means no
        // cache is set up, and the database is read directly.
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        var cacheKey = $"{CacheKeyPrefix}{id}";

        if (cacheProvider == null)
        {
            // No cache — query DB directly
            return await DbCentre.PermissionGroups.Where(pg => pg.Id == id).FirstOrDefaultAsync();
        }

        return await cacheProvider.FindmeAsync(
            cacheKey,
            false,
            true,
            null,
            async () =>
            {
                var entity = await DbCentre.PermissionGroups
                    .Where(pg => pg.Id == id)
                    .FirstOrDefaultAsync();
                // Only found entities are cached, so a missing id goes to the database on every
                // lookup.
                if (entity != null)
                    await cacheProvider.CachemeAsync(cacheKey, entity, CacheTtlSeconds, -1);
                return entity;
            });
    }

    /// <summary>
    /// Get a PermissionGroup by code.
    /// Uses cache lookup with DB fallback.
    /// </summary>
    public async Task<PermissionGroup?> GetByCodeAsync(string code)
    {
        var cacheKey = $"{CacheKeyByCode}{code}";
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");

        if (cacheProvider == null)
            return await DbCentre.PermissionGroups
                .Where(pg => pg.Code == code)
                .FirstOrDefaultAsync();

        return await cacheProvider.FindmeAsync(
            cacheKey,
            false,
            true,
            null,
            async () =>
            {
                var entity = await DbCentre.PermissionGroups
                    .Where(pg => pg.Code == code)
                    .FirstOrDefaultAsync();
                if (entity != null)
                    await cacheProvider.CachemeAsync(cacheKey, entity, CacheTtlSeconds, -1);
                return entity;
            });
    }

    /// <summary>
    /// Get all active PermissionGroups, ordered by SortOrder.
    /// Uses cache lookup with 15-minute TTL.
    /// </summary>
    public async Task<List<PermissionGroup>> GetAllActiveAsync()
    {
        var cacheKey   = CacheKeyAllActive;
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");

        if (cacheProvider == null)
            return await DbCentre.PermissionGroups
                .Where(pg => pg.IsActive)
                .OrderBy(pg => pg.SortOrder)
                .ToListAsync();

        var result = await cacheProvider.FindmeAsync(
            cacheKey,
            false,
            true,
            null,
            async () =>
            {
                var list = await DbCentre.PermissionGroups
                    .Where(pg => pg.IsActive)
                    .OrderBy(pg => pg.SortOrder)
                    .ToListAsync();
                // Unlike single lookups, the list is cached even when empty, so having no active
                // groups also counts as a cache hit.
                await cacheProvider.CachemeAsync(cacheKey, list, CacheTtlSeconds, -1);
                return list;
            });

        // A null from the cache becomes an empty list, so callers never receive null.
        return result ?? new List<PermissionGroup>();
    }

    /// <summary>
    /// Create a new PermissionGroup entity.
    /// Caches the result immediately to prevent cache-miss on next read.
    /// </summary>
    public async Task<PermissionGroup> CreateAsync(PermissionGroup group)
    {
        // The id is set before saving so the document and the id cache key agree.
        group.Id = DbObjectId.NewId();
        group.CreatedOnUtc = DateTime.UtcNow;
        await SaveAsync(group);
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider != null)
        {
            await cacheProvider.CachemeAsync($"{CacheKeyPrefix}{group.Id}", group, CacheTtlSeconds, -1);
            // Writing null with a 1-second TTL makes the all-active entry expire almost at once.
            // The next GetAllActiveAsync then reloads the list from the database.
            await cacheProvider.CachemeAsync<object>(CacheKeyAllActive, null!, 1, -1); // Invalidate list cache
        }
        return group;
    }

    /// <summary>
    /// Update an existing PermissionGroup entity.
    /// Refreshes related caches.
    /// </summary>
    public async Task<PermissionGroup> UpdateAsync(PermissionGroup group)
    {
        group.ModifiedOnUtc = DateTime.UtcNow;
        // The stored code is read before the save, so the entry under a code that this update
        // changes can be expired below.
        var stored = await DbCentre.PermissionGroups.Where(pg => pg.Id == group.Id).FirstOrDefaultAsync();
        await SaveAsync(group);
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider != null)
        {
            await cacheProvider.CachemeAsync($"{CacheKeyPrefix}{group.Id}", group, CacheTtlSeconds, -1);
            if (stored != null && stored.Code != group.Code)
                await cacheProvider.CachemeAsync<object>($"{CacheKeyByCode}{stored.Code}", null!, 1, -1);
            // The by-code entry is rewritten as well, because GetByCodeAsync reads that key first.
            await cacheProvider.CachemeAsync($"{CacheKeyByCode}{group.Code}", group, CacheTtlSeconds, -1);
            // Any change can alter IsActive or SortOrder, so the cached list is expired the same
            // way as on create.
            await cacheProvider.CachemeAsync<object>(CacheKeyAllActive, null!, 1, -1);
        }
        return group;
    }

    /// <summary>
    /// Upsert a PermissionGroup (create or update by code).
    /// </summary>
    public async Task<PermissionGroup> UpsertByCodeAsync(PermissionGroup group)
    {
        var existing = await GetByCodeAsync(group.Code);
        if (existing != null)
        {
            // The existing id is reused so the replace overwrites the stored document instead of
            // inserting a second one with the same code.
            group.Id          = existing.Id;
            // The original creation time is carried over because the incoming object replaces the
            // whole document.
            group.CreatedOnUtc = existing.CreatedOnUtc;
            group.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            group.Id          = DbObjectId.NewId();
            group.CreatedOnUtc = DateTime.UtcNow;
        }
        await SaveAsync(group);
        await InvalidateCache(group.Id, group.Code);
        return group;
    }

    /// <summary>
    /// Delete a PermissionGroup by ID (hard delete).
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        // The group is read first, so its by-code entry can be expired with the others.
        var group = await DbCentre.PermissionGroups.Where(pg => pg.Id == id).FirstOrDefaultAsync();
        var result = await DbCentre.PermissionGroups
            .Where(pg => pg.Id == id)
            .DeleteOneAsync();
        // Cache entries are expired only when a document was actually removed. An unknown id
        // returns false and leaves the cache untouched.
        if (result.DeletedCount > 0)
        {
            var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
            if (cacheProvider != null)
            {
                // The id entry is overwritten with null on a 1-second TTL so it lapses almost at
                // once.
                await cacheProvider.CachemeAsync($"{CacheKeyPrefix}{id}", (object)null!, 1, -1);
                if (group != null)
                    await cacheProvider.CachemeAsync<object>($"{CacheKeyByCode}{group.Code}", null!, 1, -1);
                await cacheProvider.CachemeAsync<object>(CacheKeyAllActive, null!, 1, -1);
            }
            return true;
        }
        return false;
    }

    // Private helper to save/replace entity
    private async Task<PermissionGroup> SaveAsync(PermissionGroup group)
    {
        // Upsert lets one call serve both create and update: an unmatched id is inserted and a
        // matched one is replaced whole.
        await DbCentre.PermissionGroups.ReplaceAsync(group, upsert: true);
        return group;
    }

    // Private helper to invalidate cache
    private async Task InvalidateCache(DbObjectId? id = null, string? code = null)
    {
        // Expires the id, code and list entries the way DeleteAsync does, so reads after an
        // upsert see the stored group.
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider == null)
            return;
        if (id.HasValue)
            await cacheProvider.CachemeAsync<object>($"{CacheKeyPrefix}{id}", null!, 1, -1);
        if (code != null)
            await cacheProvider.CachemeAsync<object>($"{CacheKeyByCode}{code}", null!, 1, -1);
        await cacheProvider.CachemeAsync<object>(CacheKeyAllActive, null!, 1, -1);
    }
}
