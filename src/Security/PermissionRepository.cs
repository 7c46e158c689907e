/*
 * Reads and writes permission records through the platform database, with an optional cache in
 * front of the single-record lookups and the list of all active permissions. Reads follow one
 * pattern: fetch the "default" cache provider, query the database directly if there is none, and
 * otherwise ask the cache with a loader that queries the database and stores any found record for
 * 900 seconds. Writes go through one private replace call and then refresh or expire the affected
 * id, code and all-active entries. An entry is expired by overwriting it with null for one second.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Security;
using TorroZo.Restme.Abstractions;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Security;

public class PermissionRepository : PlatformDbRepository
{
    /// <summary>
    /// Single records are cached under two keys, one by id and one by code, so a write must touch
    /// both to keep the two views in step.
    /// </summary>
    private const string CacheKeyPrefix = "permission:";
    private const string CacheKeyAllActive = "permissions:all_active";
    private const string CacheKeyByCode = "permission:code:";
    private const int CacheTtlSeconds = 900; // 15 minutes

    public PermissionRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    public async Task<Permission?> GetByIdAsync(DbObjectId id)
    {
        // When Cache is null or yields no provider, the database is queried directly and nothing
        // is cached.
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        var cacheKey = $"{CacheKeyPrefix}{id}";

        if (cacheProvider is null)
            return await DbCentre.Permissions.Where(p => p.Id == id).FirstOrDefaultAsync();

        return await cacheProvider.FindmeAsync(
            cacheKey,
            autoRenew: false, forceAutoCache: true, validatorAsync: null,
            findAsync: async () =>
            {
                var entity = await DbCentre.Permissions
                    .Where(p => p.Id == id)
                    .FirstOrDefaultAsync();
                // The loader stores only a found record; a missing id does not write a cache entry
                // here.
                if (entity is not null)
                    await cacheProvider.CachemeAsync(cacheKey, entity, CacheTtlSeconds);
                return entity;
            });
    }

    public async Task<Permission?> GetByCodeAsync(string code)
    {
        var cacheKey = $"{CacheKeyByCode}{code}";
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");

        if (cacheProvider is null)
            return await DbCentre.Permissions.Where(p => p.Code == code).FirstOrDefaultAsync();

        return await cacheProvider.FindmeAsync(
            cacheKey,
            autoRenew: false, forceAutoCache: true, validatorAsync: null,
            findAsync: async () =>
            {
                var entity = await DbCentre.Permissions
                    .Where(p => p.Code == code)
                    .FirstOrDefaultAsync();
                // Keys differ by code text only, so "Read" and "read" are separate cache entries.
                if (entity is not null)
                    await cacheProvider.CachemeAsync(cacheKey, entity, CacheTtlSeconds);
                return entity;
            });
    }

    public async Task<List<Permission>> GetByIdsAsync(List<DbObjectId> ids)
    {
        if (ids is null || ids.Count == 0)
            return new List<Permission>();
        // Duplicates are removed first, so [a, b, a] costs two lookups and returns at most two
        // records.
        var distinctIds = ids.Distinct().ToList();
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");

        if (cacheProvider is null)
            return await DbCentre.Permissions
                .Where(p => distinctIds.Contains(p.Id))
                .ToListAsync();

        var result = new List<Permission>();
        // Each id is looked up on its own, sharing the by-id keys with GetByIdAsync; ids with no
        // record are skipped, and the result follows the order of first appearance.
        foreach (var id in distinctIds)
        {
            var cacheKey = $"{CacheKeyPrefix}{id}";
            var found = await cacheProvider.FindmeAsync(
                cacheKey,
                autoRenew: false, forceAutoCache: true, validatorAsync: null,
                findAsync: async () =>
                {
                    var entity = await DbCentre.Permissions
                        .Where(p => p.Id == id)
                        .FirstOrDefaultAsync();
                    if (entity is not null)
                        await cacheProvider.CachemeAsync(cacheKey, entity, CacheTtlSeconds);
                    return entity;
                });
            if (found is not null) result.Add(found);
        }
        return result;
    }

    public async Task<List<Permission>> GetByCodesAsync(List<string> codes)
    {
        if (codes is null || codes.Count == 0)
            return new List<Permission>();
        // Reads straight from the database; no cache entry is read or written.
        return await DbCentre.Permissions
            .Where(p => codes.Contains(p.Code))
            .ToListAsync();
    }

    public async Task<List<Permission>> GetAllActiveAsync()
    {
        var cacheKey = CacheKeyAllActive;
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");

        if (cacheProvider is null)
            return await DbCentre.Permissions
                .Where(p => p.IsActive)
                .OrderBy(p => p.Category)
                .ThenBy(p => p.SortOrder)
                .ToListAsync();

        return await cacheProvider.FindmeAsync(
            cacheKey,
            autoRenew: false, forceAutoCache: true, validatorAsync: null,
            findAsync: async () =>
            {
                var list = await DbCentre.Permissions
                    .Where(p => p.IsActive)
                    .OrderBy(p => p.Category)
                    .ThenBy(p => p.SortOrder)
                    .ToListAsync();
                // The list is stored even when empty, unlike the single-record loaders.
                await cacheProvider.CachemeAsync(cacheKey, list, CacheTtlSeconds);
                return list;
            }) ?? new List<Permission>();
    }

    public async Task<List<Permission>> GetByCategoryAsync(string category)
    {
        // Only active records are returned, and this query bypasses the cache.
        return await DbCentre.Permissions
            .Where(p => p.Category == category && p.IsActive)
            .OrderBy(p => p.SortOrder)
            .ToListAsync();
    }

    public async Task<List<Permission>> GetByModuleAsync(string module)
    {
        return await DbCentre.Permissions
            .Where(p => p.Module == module && p.IsActive)
            .OrderBy(p => p.Category)
            .ThenBy(p => p.SortOrder)
            .ToListAsync();
    }

    public async Task<Permission> CreateAsync(Permission permission)
    {
        // Any Id or CreatedOnUtc set by the caller is overwritten.
        permission.Id = DbObjectId.NewId();
        permission.CreatedOnUtc = DateTime.UtcNow;
        await SaveAsync(permission);
        // Invalidate all_active cache
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider is not null)
        {
            // Only the by-id entry is written; the by-code entry is left for GetByCodeAsync to
            // load on first use.
            await cacheProvider.CachemeAsync<Permission?>($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
            await cacheProvider.CachemeAsync<object?>(CacheKeyAllActive, null, 1);
        }
        return permission;
    }

    public async Task<Permission> UpdateAsync(Permission permission)
    {
        permission.ModifiedOnUtc = DateTime.UtcNow;
        // The stored code is read before the save, so the entry under a code that this update
        // changes can be expired below.
        var stored = await DbCentre.Permissions.Where(p => p.Id == permission.Id).FirstOrDefaultAsync();
        await SaveAsync(permission);
        // Update cache with fresh data
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider is not null)
        {
            // The by-id and new by-code entries take the saved object, while the all-active list
            // is expired because the change may alter its membership or order.
            await cacheProvider.CachemeAsync<Permission?>($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
            // If the code changed from "A" to "B", the "A" entry is expired and the "B" entry is
            // written.
            if (stored is not null && stored.Code != permission.Code)
                await cacheProvider.CachemeAsync<object?>($"{CacheKeyByCode}{stored.Code}", null, 1);
            await cacheProvider.CachemeAsync<Permission?>($"{CacheKeyByCode}{permission.Code}", permission, CacheTtlSeconds);
            await cacheProvider.CachemeAsync<object?>(CacheKeyAllActive, null, 1);
        }
        return permission;
    }

    public async Task<Permission> UpsertByCodeAsync(Permission permission)
    {
        // The lookup may be served from the cache rather than the database.
        var existing = await GetByCodeAsync(permission.Code);
        if (existing is not null)
        {
            // Reusing the existing Id and creation time makes the save replace that record instead
            // of adding a second one with the same code.
            permission.Id = existing.Id;
            permission.CreatedOnUtc = existing.CreatedOnUtc;
            permission.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            permission.Id = DbObjectId.NewId();
            permission.CreatedOnUtc = DateTime.UtcNow;
        }
        // ModifiedOnUtc is set only on the update branch, so a new record keeps whatever value the
        // caller supplied.
        await SaveAsync(permission);
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider is not null)
        {
            await cacheProvider.CachemeAsync<Permission?>($"{CacheKeyPrefix}{permission.Id}", permission, CacheTtlSeconds);
            await cacheProvider.CachemeAsync<Permission?>($"{CacheKeyByCode}{permission.Code}", permission, CacheTtlSeconds);
            await cacheProvider.CachemeAsync<object?>(CacheKeyAllActive, null, 1);
        }
        return permission;
    }

    public async Task<bool> SoftDeleteAsync(DbObjectId id)
    {
        // The lookup does not filter on IsActive, so an already inactive permission is saved again
        // and still returns true.
        var permission = await GetByIdAsync(id);
        if (permission is null)
            return false;
        // Either the flag or a level at System or above blocks deletion, and the exception leaves
        // the record and cache unchanged.
        if (permission.IsSystemProtected || permission.ProtectionLevel >= PermissionProtectionLevel.System)
            throw new InvalidOperationException(
                $"Permission '{permission.Code}' is system-protected and cannot be deleted.");
        // The record is kept and marked inactive, so id and code lookups still find it in the
        // database after the cache entries expire.
        permission.IsActive = false;
        permission.ModifiedOnUtc = DateTime.UtcNow;
        await SaveAsync(permission);
        var cacheProvider = AppConfig.Cache?.GetProvider<ICacheProvider>("default");
        if (cacheProvider is not null)
        {
            await cacheProvider.CachemeAsync<object?>($"{CacheKeyPrefix}{id}", null, 1);
            await cacheProvider.CachemeAsync<object?>($"{CacheKeyByCode}{permission.Code}", null, 1);
            await cacheProvider.CachemeAsync<object?>(CacheKeyAllActive, null, 1);
        }
        return true;
    }

    public async Task<bool> CodeExistsAsync(string code, DbObjectId? excludeId = null)
    {
        // No IsActive filter applies, so soft-deleted records still count as taken codes.
        var query = DbCentre.Permissions
            .Where(p => p.Code == code);
        // Passing the record's own id lets an update keep its current code without matching
        // itself.
        if (excludeId.HasValue)
            query = query.Where(p => p.Id != excludeId.Value);
        return await query.AnyAsync();
    }

    private async Task<Permission> SaveAsync(Permission permission)
    {
        // Create, update, upsert and soft delete all save through this one replace call with
        // saveNew set.
        await DbCentre.Permissions.ReplaceAsync(permission, saveNew: true);
        return permission;
    }

    private void InvalidateCache(DbObjectId? id = null, string? code = null)
    {
    }
}
