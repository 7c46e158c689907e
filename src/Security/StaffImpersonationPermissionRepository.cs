/*
 * Stores and queries the permissions that let a staff member impersonate a merchant. A permission
 * is usable only when IsActive is set and the current UTC time falls inside its optional window.
 * That window runs from ValidFromUtc inclusive up to ValidUntilUtc exclusive, and a null bound
 * leaves that side open. Reads build filters on the collection that DbCentre exposes and run them
 * with ToListAsync or FirstOrDefaultAsync. Writes either replace whole documents through SaveAsync
 * or send partial field updates. GrantPermissionAsync calls GetPermissionAsync to choose between
 * updating and creating, and revoking clears IsActive instead of deleting.
 */
namespace TorroZo.Data.Platform.Security;

using TorroZo.Common.Platform.Security;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

public class StaffImpersonationPermissionRepository : PlatformDbRepository
{
    public StaffImpersonationPermissionRepository(
        PlatformDb dbCentre,
        IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get all active permissions for a specific staff member
    /// </summary>
    public async Task<List<StaffImpersonationPermission>>
        GetActivePermissionsForStaffAsync(DbObjectId staffContactId)
    {
        // Now is read once, so both window bounds are compared against the same instant. If
        // ValidUntilUtc and now are both 12:00, the record is already excluded, while a
        // ValidFromUtc of 12:00 would be included.
        var now = DateTime.UtcNow;
        return await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.StaffContactId == staffContactId &&
                        p.IsActive &&
                        (p.ValidFromUtc == null || p.ValidFromUtc <= now) &&
                        (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
            .ToListAsync();
    }

    /// <summary>
    /// Get all staff who can impersonate a specific merchant
    /// </summary>
    public async Task<List<StaffImpersonationPermission>>
        GetActivePermissionsForMerchantAsync(DbObjectId targetMerchantId)
    {
        // This is the same active-and-in-window test as the staff query, keyed on the merchant
        // instead, so the result holds every usable grant naming this merchant across all staff.
        var now = DateTime.UtcNow;
        return await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.TargetMerchantId == targetMerchantId &&
                        p.IsActive &&
                        (p.ValidFromUtc == null || p.ValidFromUtc <= now) &&
                        (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
            .ToListAsync();
    }

    /// <summary>
    /// Check if staff has permission to impersonate target merchant
    /// </summary>
    public async Task<StaffImpersonationPermission?> GetPermissionAsync(
        DbObjectId staffContactId,
        DbObjectId targetMerchantId)
    {
        var now = DateTime.UtcNow;
        // Returns the first usable record for the pair. Null means no grant is usable right now,
        // and that includes grants that start later or have lapsed.
        return await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.StaffContactId == staffContactId &&
                        p.TargetMerchantId == targetMerchantId &&
                        p.IsActive &&
                        (p.ValidFromUtc == null || p.ValidFromUtc <= now) &&
                        (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Create a new impersonation permission
    /// </summary>
    public async Task<StaffImpersonationPermission> CreateAsync(
        StaffImpersonationPermission permission)
    {
        // A fresh Id is assigned on every create and overwrites whatever the caller set, so the
        // default Id from GrantPermissionAsync never reaches the store. CreatedOnUtc is not set
        // here, so callers must fill it.
        permission.Id = DbObjectId.NewId();
        return await SaveAsync(permission);
    }

    /// <summary>
    /// Update existing permission
    /// </summary>
    public async Task<StaffImpersonationPermission> UpdateAsync(
        StaffImpersonationPermission permission)
    {
        // Replaces the whole stored document with the given object, so fields the caller left
        // unset are written as they are, not merged with the stored ones.
        return await SaveAsync(permission);
    }

    /// <summary>
    /// Save permission (create or update)
    /// </summary>
    private async Task<StaffImpersonationPermission> SaveAsync(
        StaffImpersonationPermission permission)
    {
        // Every save, whether create or update, stamps ModifiedOnUtc on the caller's object before
        // writing, so the returned instance matches what was sent.
        permission.ModifiedOnUtc = DateTime.UtcNow;
        await DbCentre.StaffImpersonationPermissions.ReplaceAsync(permission, true);
        return permission;
    }

    /// <summary>
    /// Grant or update impersonation permission for staff to merchant
    /// </summary>
    public async Task<StaffImpersonationPermission> GrantPermissionAsync(
        DbObjectId staffContactId,
        DbObjectId targetMerchantId,
        StaffImpersonationAccessLevel accessLevel,
        DbObjectId? grantedByContactId = null,
        string? reason = null,
        DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null,
        DbObjectId? allowedTargetContactId = null)
    {
        // Check if permission already exists
        var existing = await GetPermissionAsync(staffContactId, targetMerchantId);

        // Only a record that is active and inside its window counts as existing here. An inactive
        // or lapsed record for the same pair is not reused, and a new record is created beside it.
        if (existing != null)
        {
            // Update existing permission
            await DbCentre
                .StaffImpersonationPermissions
                .Where(p => p.Id == existing.Id)
                .UpdateAsync(update => update
                    .Set(p => p.AccessLevel, accessLevel)
                    .Set(p => p.GrantedByContactId, grantedByContactId)
                    .Set(p => p.GrantedOnUtc, DateTime.UtcNow)
                    .Set(p => p.Reason, reason)
                    .Set(p => p.ValidFromUtc, validFromUtc)
                    .Set(p => p.ValidUntilUtc, validUntilUtc)
                    .Set(p => p.AllowedTargetContactId, allowedTargetContactId)
                    .Set(p => p.IsActive, true)
                    .Set(p => p.ModifiedOnUtc, DateTime.UtcNow));

            // The in-memory copy is brought in line with the fields just written, so the caller
            // gets the new state without a second read. Each DateTime.UtcNow is read separately,
            // so these stamps can differ slightly from the stored ones.
            existing.AccessLevel = accessLevel;
            existing.GrantedByContactId = grantedByContactId;
            existing.GrantedOnUtc = DateTime.UtcNow;
            existing.Reason = reason;
            existing.ValidFromUtc = validFromUtc;
            existing.ValidUntilUtc = validUntilUtc;
            existing.AllowedTargetContactId = allowedTargetContactId;
            existing.IsActive = true;
            existing.ModifiedOnUtc = DateTime.UtcNow;

            return existing;
        }

        // Create new permission
        var newPermission = new StaffImpersonationPermission
        {
            Id = default,
            StaffContactId = staffContactId,
            TargetMerchantId = targetMerchantId,
            AccessLevel = accessLevel,
            GrantedByContactId = grantedByContactId,
            GrantedOnUtc = DateTime.UtcNow,
            Reason = reason,
            ValidFromUtc = validFromUtc,
            ValidUntilUtc = validUntilUtc,
            AllowedTargetContactId = allowedTargetContactId,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow,
            ModifiedOnUtc = DateTime.UtcNow
        };

        // CreateAsync replaces the default Id and stamps ModifiedOnUtc on this same object, so
        // newPermission carries the stored Id when it is returned.
        await CreateAsync(newPermission);

        return newPermission;
    }

    /// <summary>
    /// Revoke impersonation permission
    /// </summary>
    public async Task<bool> RevokePermissionAsync(
        DbObjectId staffContactId,
        DbObjectId targetMerchantId)
    {
        // Every active permission of the pair is revoked, whatever its window, so one that starts
        // later is withdrawn too. Returns false if none is active. Revoking keeps the records and
        // only clears IsActive.
        var result = await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.StaffContactId == staffContactId &&
                        p.TargetMerchantId == targetMerchantId &&
                        p.IsActive)
            .UpdateAsync(update => update
                .Set(p => p.IsActive, false)
                .Set(p => p.ModifiedOnUtc, DateTime.UtcNow));

        return result.MatchedCount > 0;
    }

    /// <summary>
    /// Get all staff who can impersonate a specific merchant
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> GetStaffWhoCanImpersonateAsync(
        DbObjectId targetMerchantId)
    {
        // Gives the same result as GetActivePermissionsForMerchantAsync, including its time-window
        // test.
        return await GetActivePermissionsForMerchantAsync(targetMerchantId);
    }

    /// <summary>
    /// Get permission by ID
    /// </summary>
    public async Task<StaffImpersonationPermission?> GetByIdAsync(DbObjectId permissionId)
    {
        // Looks up by Id alone, with no IsActive or window check, so revoked and lapsed records
        // are returned too.
        return await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.Id == permissionId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all permissions with optional filtering
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> GetAllWithFilteringAsync(
        DbObjectId? staffContactId = null,
        DbObjectId? targetMerchantId = null,
        StaffImpersonationAccessLevel? accessLevel = null,
        bool? isActive = null)
    {
        // Each supplied filter narrows the query further, so the filters combine with AND. A null
        // argument adds no condition, and with all four null every record is returned.
        var query = DbCentre.StaffImpersonationPermissions;

        if (staffContactId.HasValue)
            query = query.Where(p => p.StaffContactId == staffContactId.Value);

        if (targetMerchantId.HasValue)
            query = query.Where(p => p.TargetMerchantId == targetMerchantId.Value);

        if (accessLevel.HasValue)
            query = query.Where(p => p.AccessLevel == accessLevel.Value);

        if (isActive.HasValue)
            query = query.Where(p => p.IsActive == isActive.Value);

        // Sorted newest first by CreatedOnUtc.
        return await query
            .OrderByDescending(p => p.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Update permission details including access level
    /// </summary>
    public async Task<StaffImpersonationPermission?> UpdatePermissionAsync(
        DbObjectId permissionId,
        StaffImpersonationAccessLevel? accessLevel = null,
        string? reason = null,
        DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null,
        DbObjectId? allowedTargetContactId = null,
        bool? isActive = null)
    {
        // Reads first, so an unknown Id returns null without sending any update, and the read also
        // supplies the copy that is returned.
        var existing = await GetByIdAsync(permissionId);

        if (existing == null)
            return null;

        await DbCentre
            .StaffImpersonationPermissions
            .Where(p => p.Id == permissionId)
            .UpdateAsync(update =>
            {
                // ModifiedOnUtc is always set, so even a call with every optional argument null
                // still writes to the record.
                var builder = update.Set(p => p.ModifiedOnUtc, DateTime.UtcNow);

                // Every argument follows the same rule: a value sets that field in the store and
                // on existing, while null leaves the field unchanged. Because of this, this method
                // cannot clear Reason, ValidFromUtc, ValidUntilUtc or AllowedTargetContactId back
                // to null.
                if (accessLevel.HasValue)
                {
                    builder = builder.Set(p => p.AccessLevel, accessLevel.Value);
                    existing.AccessLevel = accessLevel.Value;
                }

                if (reason != null)
                {
                    builder = builder.Set(p => p.Reason, reason);
                    existing.Reason = reason;
                }

                if (validFromUtc.HasValue)
                {
                    builder = builder.Set(p => p.ValidFromUtc, validFromUtc.Value);
                    existing.ValidFromUtc = validFromUtc.Value;
                }

                if (validUntilUtc.HasValue)
                {
                    builder = builder.Set(p => p.ValidUntilUtc, validUntilUtc.Value);
                    existing.ValidUntilUtc = validUntilUtc.Value;
                }

                if (allowedTargetContactId.HasValue)
                {
                    builder = builder.Set(p => p.AllowedTargetContactId, allowedTargetContactId.Value);
                    existing.AllowedTargetContactId = allowedTargetContactId.Value;
                }

                // Passing true reactivates a revoked record without touching its window, so the
                // other reads treat it as usable again only while the current time lies inside
                // that window.
                if (isActive.HasValue)
                {
                    builder = builder.Set(p => p.IsActive, isActive.Value);
                    existing.IsActive = isActive.Value;
                }

                return builder;
            });

        // The returned copy mirrors the stored changes, though its ModifiedOnUtc is read a moment
        // after the stored one.
        existing.ModifiedOnUtc = DateTime.UtcNow;
        return existing;
    }
}
