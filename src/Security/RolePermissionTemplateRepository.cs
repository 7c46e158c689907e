#region Imports

using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Restme.MongoDb;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#endregion

namespace TorroZo.Data.Platform.Security;

/// <summary>
/// Repository for managing role permission templates in the platform service.
/// Provides create, read and update operations with caching.
/// </summary>
public class RolePermissionTemplateRepository : PlatformDbRepository
{
    #region Constructor

    public RolePermissionTemplateRepository(
        PlatformDb dbCentre,
        PlatformAppConfig appConfig,
        IMemoryCache cache) : base(dbCentre, appConfig)
    {
        _cache = cache;
    }

    #endregion

    #region Constants

    /// <summary>
    /// Entries expire 15 minutes after they are created, however often they are read.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);
    private const string CacheKeyPrefix = "role_template:";
    private const string CacheKeyAll = "role_templates:all";

    #endregion

    #region Private Fields

    private readonly IMemoryCache _cache;

    #endregion

    #region Public Methods

    /// <summary>
    /// Gets the permission template for a specific role.
    /// </summary>
    /// <param name="role">The platform role.</param>
    /// <returns>The role permission template if found; otherwise null.</returns>
    public async Task<RolePermissionTemplate> GetByRoleAsync(PlatformRole role)
    {
        // Keys are the prefix followed by the role's string form, so InvalidateCache must build
        // the key the same way.
        var cacheKey = $"{CacheKeyPrefix}{role}";

        // The cache holds whatever the factory returns, null included, so a role with no active
        // template reads as null for up to 15 minutes unless a write for that role clears it.
        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;

            return await DbCentre.RolePermissionTemplates
                .Where(rt => rt.Role == role && rt.IsActive)
                .FirstOrDefaultAsync();
        });
    }

    /// <summary>
    /// Gets all active role permission templates.
    /// </summary>
    /// <returns>List of all active role permission templates.</returns>
    public async Task<List<RolePermissionTemplate>> GetAllActiveAsync()
    {
        return await _cache.GetOrCreateAsync(CacheKeyAll, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;

            return await DbCentre.RolePermissionTemplates
                .Where(rt => rt.IsActive)
                .ToListAsync();
        });
    }

    /// <summary>
    /// Creates a new role permission template.
    /// </summary>
    /// <param name="template">The role permission template to create.</param>
    /// <returns>The created template with assigned ID.</returns>
    public async Task<RolePermissionTemplate> CreateAsync(RolePermissionTemplate template)
    {
        template.Id = TorroZo.DbObjectId.NewId();
        template.CreatedOnUtc = DateTime.UtcNow;
        // The cache is cleared only after the save completes; if the save throws, cached entries
        // stay as they were.
        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    /// <summary>
    /// Updates an existing role permission template.
    /// </summary>
    /// <param name="template">The role permission template to update.</param>
    /// <returns>The updated template.</returns>
    public async Task<RolePermissionTemplate> UpdateAsync(RolePermissionTemplate template)
    {
        template.ModifiedOnUtc = DateTime.UtcNow;
        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    /// <summary>
    /// Creates or updates a role permission template for a specific role.
    /// </summary>
    /// <param name="template">The role permission template.</param>
    /// <returns>The saved template.</returns>
    public async Task<RolePermissionTemplate> UpsertByRoleAsync(RolePermissionTemplate template)
    {
        // Reads through the cache, so the existing Id and CreatedOnUtc may be up to 15 minutes old
        // if the store changed without going through this repository.
        var existing = await GetByRoleAsync(template.Role);

        if (existing != null)
        {
            // Reusing the existing Id makes the save replace that document instead of adding a
            // second active template for the role.
            template.Id = existing.Id;
            template.CreatedOnUtc = existing.CreatedOnUtc;
            template.ModifiedOnUtc = DateTime.UtcNow;
        }
        else
        {
            template.Id = TorroZo.DbObjectId.NewId();
            template.CreatedOnUtc = DateTime.UtcNow;
        }

        await SaveAsync(template);
        InvalidateCache(template.Role);
        return template;
    }

    /// <summary>
    /// Updates permissions for a specific role.
    /// </summary>
    /// <param name="role">The platform role.</param>
    /// <param name="permissionIds">The permission IDs to set.</param>
    /// <param name="modifiedBy">The user who made the modification.</param>
    /// <returns>True if updated successfully; otherwise false.</returns>
    public async Task<bool> UpdatePermissionsAsync(PlatformRole role, List<DbObjectId> permissionIds, DbObjectId? modifiedBy = null)
    {
        // The template is read from the database, not the cache, so the fields set below never
        // change the instance that the cache shares with other readers.
        var template = await DbCentre.RolePermissionTemplates
            .Where(rt => rt.Role == role && rt.IsActive)
            .FirstOrDefaultAsync();
        if (template == null)
        {
            return false;
        }

        template.PermissionIds = permissionIds;
        template.ModifiedOnUtc = DateTime.UtcNow;
        template.ModifiedBy = modifiedBy;

        await SaveAsync(template);
        InvalidateCache(role);
        return true;
    }

    #endregion

    #region Helper Methods

    private async Task<RolePermissionTemplate> SaveAsync(RolePermissionTemplate template)
    {
        // Passing true to ReplaceAsync lets the same call insert a new template or replace an
        // existing one, which the create, update and upsert paths all rely on.
        await DbCentre.RolePermissionTemplates.ReplaceAsync(template, true);
        return template;
    }

    private void InvalidateCache(PlatformRole? role = null)
    {
        // The all-templates list is always cleared because any single write can change which
        // templates are active.
        _cache.Remove(CacheKeyAll);

        // Without a role only the combined list is cleared, and per-role entries stay until they
        // expire.
        if (role.HasValue)
        {
            _cache.Remove($"{CacheKeyPrefix}{role.Value}");
        }
    }

    #endregion
}
