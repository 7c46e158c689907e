/*
 * Stores and queries data-protection audit log records in one collection reached through DbCentre.
 * CreateAsync stamps a new record with an id, creation and request times, a retention review date
 * eight years ahead and, if it has none, a request id, then writes it. SaveAsync writes an
 * existing record back unchanged. Most readers filter, sort newest first by CreatedOnUtc and page
 * with skip and limit, while pending requests and retention review sort oldest first. Counts and
 * per-action statistics serve monitoring, and DeleteExpiredLogsAsync removes records whose review
 * date is before a cutoff.
 */
using TorroZo.Common.Platform.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Security;

public class DataProtectionAuditLogRepository : PlatformDbRepository
{
    /// <summary>
    /// DbCentre, used by every method, is not declared in this class; it comes from the base class,
    /// which is built from dbCentre and appConfig.
    /// </summary>
    public DataProtectionAuditLogRepository(PlatformDb dbCentre, 
        TorroZo.Common.Infrastructure.IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }
    
    public async Task<DataProtectionAuditLog> CreateAsync(DataProtectionAuditLog auditLog)
    {
        // The id is assigned before anything else so the generated RequestId below can embed it;
        // any Id, CreatedOnUtc, RequestedOnUtc or RetentionReviewDate the caller set is
        // overwritten.
        auditLog.Id = DbObjectId.NewId();
        // Each stamp reads DateTime.UtcNow separately, so the stamps and the date inside RequestId
        // can differ slightly and, across midnight UTC, fall on different days.
        auditLog.CreatedOnUtc = DateTime.UtcNow;
        auditLog.RequestedOnUtc = DateTime.UtcNow;
        
        // Set retention review date to 8 years from now
        auditLog.RetentionReviewDate = DateTime.UtcNow.AddYears(8);
        
        // Generate unique request ID if not provided
        if (string.IsNullOrEmpty(auditLog.RequestId))
        {
            // Null and empty both count as missing, giving a value shaped like DPR-yyyyMMdd-<id>
            // from the UTC day and the new id.
            auditLog.RequestId = $"DPR-{DateTime.UtcNow:yyyyMMdd}-{auditLog.Id}";
        }
        
        // This differs from SaveAsync only in the second ReplaceAsync argument and in the stamping
        // above.
        await DbCentre.DataProtectionAuditLogs.ReplaceAsync(auditLog, true);
        return auditLog;
    }
    
    public async Task<DataProtectionAuditLog> SaveAsync(DataProtectionAuditLog auditLog)
    {
        // Nothing is stamped here, so the record must already carry the Id it was stored under, as
        // one returned by CreateAsync or a read.
        await DbCentre.DataProtectionAuditLogs.ReplaceAsync(auditLog, false);
        return auditLog;
    }
    
    public async Task<List<DataProtectionAuditLog>> GetBySubjectMerchantIdAsync(
        DbObjectId subjectMerchantId, 
        int limit = 50, 
        int skip = 0)
    {
        // Only merchant-subject records match; with limit 50 and skip 50 the result is the 51st to
        // 100th newest.
        return await DbCentre.DataProtectionAuditLogs
            .Where(log => log.SubjectType == DataSubjectType.Merchant && 
                         log.SubjectMerchantId == subjectMerchantId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetBySubjectCustomerIdAsync(
        DbObjectId subjectCustomerId, 
        DbObjectId merchantId,
        int limit = 50, 
        int skip = 0)
    {
        // A customer record must also belong to the given owner merchant, so the same customer id
        // under another merchant is not returned.
        return await DbCentre.DataProtectionAuditLogs
            .Where(log => log.SubjectType == DataSubjectType.Customer && 
                         log.SubjectCustomerId == subjectCustomerId &&
                         log.OwnerMerchantId == merchantId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetByOwnerMerchantIdAsync(
        DbObjectId ownerMerchantId, 
        int limit = 100, 
        int skip = 0)
    {
        // Matches every subject type, with a larger default page of 100.
        return await DbCentre.DataProtectionAuditLogs
            .Where(log => log.OwnerMerchantId == ownerMerchantId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetByActionAsync(
        DataProtectionAction action,
        DbObjectId? ownerMerchantId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        int skip = 0)
    {
        // Each optional filter is added with AND only when supplied; both date bounds are
        // inclusive and compare against CreatedOnUtc.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.Action == action);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        if (fromDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);
            
        if (toDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetByStatusAsync(
        DataProtectionRequestStatus status,
        DbObjectId? ownerMerchantId = null,
        int limit = 100,
        int skip = 0)
    {
        // An ownerMerchantId of null leaves the status query across all merchants.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.Status == status);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetByDateRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? ownerMerchantId = null,
        DataSubjectType? subjectType = null,
        int limit = 100,
        int skip = 0)
    {
        // Both ends are inclusive, so a record created exactly at toDate is included.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.CreatedOnUtc >= fromDate && log.CreatedOnUtc <= toDate);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        if (subjectType.HasValue)
            query = query.Where(log => log.SubjectType == subjectType.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    /// <summary>
    /// No ordering is applied, so if several records share a request id which one is returned is
    /// not fixed; null means no match.
    /// </summary>
    public async Task<DataProtectionAuditLog?> GetByRequestIdAsync(string requestId)
    {
        return await DbCentre.DataProtectionAuditLogs
            .Where(log => log.RequestId == requestId)
            .FirstOrDefaultAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetBySubjectEmailAsync(
        string subjectEmail,
        DbObjectId? ownerMerchantId = null,
        int limit = 50,
        int skip = 0)
    {
        // This is an exact string comparison against the stored email, so differing case or
        // spacing does not match.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.SubjectEmail == subjectEmail);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetByPerformedByAsync(
        DbObjectId performedBy,
        DbObjectId? ownerMerchantId = null,
        int limit = 50,
        int skip = 0)
    {
        // Filters by who performed the action, optionally narrowed to one owner merchant.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.PerformedBy == performedBy);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }
    
    // Count methods for monitoring
    public async Task<long> CountByDateRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? ownerMerchantId = null,
        DataProtectionAction? action = null)
    {
        // Uses the same inclusive CreatedOnUtc range as GetByDateRangeAsync, so counts line up
        // with its results.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.CreatedOnUtc >= fromDate && log.CreatedOnUtc <= toDate);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        if (action.HasValue)
            query = query.Where(log => log.Action == action.Value);
            
        return await query.CountAsync();
    }
    
    public async Task<List<DataProtectionAuditLog>> GetPendingRequestsAsync(
        DbObjectId? ownerMerchantId = null,
        int limit = 50)
    {
        // Requests that are received or still processing count as pending.
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.Status == DataProtectionRequestStatus.Received || 
                         log.Status == DataProtectionRequestStatus.Processing);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        // There is no skip parameter, so only the oldest limit requests can be fetched.
        return await query
            .OrderBy(log => log.RequestedOnUtc) // Oldest first for SLA compliance
            .Take(limit)
            .ToListAsync();
    }
    
    public async Task<Dictionary<DataProtectionAction, long>> GetComplianceStatisticsAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? ownerMerchantId = null)
    {
        var query = DbCentre.DataProtectionAuditLogs
            .Where(log => log.CreatedOnUtc >= fromDate && log.CreatedOnUtc <= toDate);
            
        if (ownerMerchantId.HasValue)
            query = query.Where(log => log.OwnerMerchantId == ownerMerchantId.Value);
            
        // Every matching record is loaded into memory before grouping, so a wide date range pulls
        // the full documents.
        var logs = await query.ToListAsync();
        
        // Actions with no records in the range are absent from the dictionary instead of mapped to
        // zero.
        return logs.GroupBy(log => log.Action)
                   .ToDictionary(group => group.Key, group => (long)group.Count());
    }
    
    // Cleanup method for data retention
    public async Task<long> DeleteExpiredLogsAsync(DateTime cutoffDate)
    {
        // Records without a review date are never deleted, and the comparison is strict, so a
        // record reviewed exactly at cutoffDate stays.
        var result = await DbCentre.DataProtectionAuditLogs
            .Where(log => log.RetentionReviewDate != null && 
                         log.RetentionReviewDate < cutoffDate)
            .DeleteAsync();
            
        // Returns the store's deleted count, which is 0 when nothing matched.
        return result.DeletedCount;
    }
    
    public async Task<List<DataProtectionAuditLog>> GetLogsForRetentionReviewAsync(
        DateTime reviewDate,
        int limit = 100)
    {
        // Uses an inclusive bound, unlike the strict bound in DeleteExpiredLogsAsync, so a record
        // dated exactly at the given date is listed here but survives a delete with the same date;
        // earliest review dates come first.
        return await DbCentre.DataProtectionAuditLogs
            .Where(log => log.RetentionReviewDate != null && 
                         log.RetentionReviewDate <= reviewDate)
            .OrderBy(log => log.RetentionReviewDate)
            .Take(limit)
            .ToListAsync();
    }
}
