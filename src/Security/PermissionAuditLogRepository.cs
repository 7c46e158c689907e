/*
 * Stores and queries permission audit entries in the PermissionAuditLogs collection, reached
 * through DbCentre from the base repository. Within this class, entries are added by CreateAsync,
 * which stamps each one with a new id and the current UTC time, and removed in bulk by
 * DeleteOlderThanAsync. Every list query filters first, sorts newest first by CreatedOnUtc, and
 * then applies skip and limit so callers can page. CountByContactIdAsync returns the unpaged total
 * for one contact.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Security;
using TorroZo.Restme.MongoDb;

#endregion

namespace TorroZo.Data.Platform.Security;

/// <summary>
/// Repository for permission audit logs
/// </summary>
public class PermissionAuditLogRepository : PlatformDbRepository
{
    #region ctor

    public PermissionAuditLogRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    #endregion

    #region Create

    /// <summary>
    /// Create a new audit log entry
    /// </summary>
    public async Task<PermissionAuditLog> CreateAsync(PermissionAuditLog auditLog)
    {
        // The id and timestamp are always assigned here, so any values the caller set on these two
        // properties are overwritten and the returned object carries the stored ones.
        auditLog.Id = DbObjectId.NewId();
        auditLog.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.PermissionAuditLogs.ReplaceAsync(auditLog, true);
        return auditLog;
    }

    #endregion

    #region Get by Contact ID

    /// <summary>
    /// Get audit logs for a specific contact (the person whose permissions changed)
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByContactIdAsync(
        DbObjectId contactId,
        int limit = 50,
        int skip = 0)
    {
        // Skip runs after the descending sort and before Take. With skip 50 and limit 50, the call
        // returns the 51st to 100th newest entries for the contact.
        return await DbCentre.PermissionAuditLogs
                             .Where(log => log.ContactId == contactId)
                             .OrderByDescending(log => log.CreatedOnUtc)
                             .Skip(skip)
                             .Take(limit)
                             .ToListAsync();
    }

    #endregion

    #region Get by Performed By

    /// <summary>
    /// Get audit logs for actions performed by a specific user
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByPerformedByAsync(
        DbObjectId performedBy,
        int limit = 50,
        int skip = 0)
    {
        // Paging works as in GetByContactIdAsync, but the filter matches the acting user instead
        // of the affected contact.
        return await DbCentre.PermissionAuditLogs
                             .Where(log => log.PerformedBy == performedBy)
                             .OrderByDescending(log => log.CreatedOnUtc)
                             .Skip(skip)
                             .Take(limit)
                             .ToListAsync();
    }

    #endregion

    #region Get by Merchant ID

    /// <summary>
    /// Get audit logs for a specific merchant (all permission changes within the org)
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByMerchantIdAsync(
        DbObjectId merchantId,
        int limit = 100,
        int skip = 0)
    {
        // The default limit here is 100 rather than the 50 used by the per-contact and per-user
        // queries.
        return await DbCentre.PermissionAuditLogs
                             .Where(log => log.MerchantId == merchantId)
                             .OrderByDescending(log => log.CreatedOnUtc)
                             .Skip(skip)
                             .Take(limit)
                             .ToListAsync();
    }

    #endregion

    #region Get by Action Type

    /// <summary>
    /// Get audit logs filtered by action type
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByActionAsync(
        PermissionAuditAction action,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        int skip = 0)
    {
        // The query starts with only the action filter, and each optional date bound adds another
        // Where that is combined with it by AND.
        var query = DbCentre.PermissionAuditLogs
                            .Where(log => log.Action == action);

        // Both bounds are inclusive. If fromDate is later than toDate, no entry can match and the
        // result is empty.
        if (fromDate.HasValue)
        {
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            // An entry stamped exactly at toDate is included. Timestamps come from
            // DateTime.UtcNow, so the bounds should be UTC for comparisons to line up.
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);
        }

        return await query
                     .OrderByDescending(log => log.CreatedOnUtc)
                     .Skip(skip)
                     .Take(limit)
                     .ToListAsync();
    }

    #endregion

    #region Get by Date Range

    /// <summary>
    /// Get audit logs within a date range
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByDateRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? contactId = null,
        DbObjectId? merchantId = null,
        int limit = 100,
        int skip = 0)
    {
        // Unlike GetByActionAsync, both bounds are required here. The contact and merchant filters
        // are optional and only narrow the range further.
        var query = DbCentre.PermissionAuditLogs
                            .Where(log => log.CreatedOnUtc >= fromDate && log.CreatedOnUtc <= toDate);

        if (contactId.HasValue)
        {
            query = query.Where(log => log.ContactId == contactId.Value);
        }

        if (merchantId.HasValue)
        {
            query = query.Where(log => log.MerchantId == merchantId.Value);
        }

        return await query
                     .OrderByDescending(log => log.CreatedOnUtc)
                     .Skip(skip)
                     .Take(limit)
                     .ToListAsync();
    }

    #endregion

    #region Get Permission-Specific Logs

    /// <summary>
    /// Get logs for a specific permission across all contacts
    /// Useful for tracking when a specific permission was granted/revoked
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetByPermissionIdAsync(
        DbObjectId permissionId,
        int limit = 50,
        int skip = 0)
    {
        // The null checks let entries without granted or revoked lists be skipped rather than
        // compared. An entry matches if the permission id appears in either list, so grants and
        // revokes come back together in one time-ordered page.
        return await DbCentre.PermissionAuditLogs
                             .Where(log =>
                                        (log.GrantedPermissionIds != null && log.GrantedPermissionIds.Contains(permissionId)) ||
                                        (log.RevokedPermissionIds != null && log.RevokedPermissionIds.Contains(permissionId)))
                             .OrderByDescending(log => log.CreatedOnUtc)
                             .Skip(skip)
                             .Take(limit)
                             .ToListAsync();
    }

    #endregion

    #region Statistics

    /// <summary>
    /// Count total audit logs for a contact
    /// </summary>
    public async Task<long> CountByContactIdAsync(DbObjectId contactId)
    {
        // The count ignores paging. Dividing it by the limit passed to GetByContactIdAsync gives
        // the number of pages, for example 120 entries at 50 per page make 3 pages.
        return await DbCentre.PermissionAuditLogs
                             .Where(log => log.ContactId == contactId)
                             .CountAsync();
    }

    #endregion

    #region Delete

    /// <summary>
    /// Delete old audit logs (for cleanup/retention policies)
    /// </summary>
    public async Task<long> DeleteOlderThanAsync(DateTime cutoffDate)
    {
        // The comparison is strict, so an entry stamped exactly at cutoffDate is kept.
        var result = await DbCentre.PermissionAuditLogs
                                   .Where(log => log.CreatedOnUtc < cutoffDate)
                                   .DeleteAsync();
        // This is the number of entries actually removed, and it is zero when none are older than
        // the cutoff.
        return result.DeletedCount;
    }

    #endregion
}
