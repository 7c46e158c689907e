/*
 * Stores and reads subscription billing records in the SubscriptionBillingHistory collection.
 * CreateAsync and UpdateAsync stamp timestamps and then hand off to SaveAsync, which writes the
 * whole document with an upsert, so one path covers both insert and update. Most reads filter by
 * owning merchant in the database query. GetBySubscriptionAndPeriodAsync and
 * GetFailedRecordsForRetryAsync filter without a merchant id. Revenue and statistics load the
 * matching records and aggregate them in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>
/// Repository for managing subscription billing records (audit trail)
/// </summary>
public class SubscriptionBillingRecordRepository : PlatformDbRepository
{
    public SubscriptionBillingRecordRepository(PlatformDb dbCentre, IAppConfig appConfig) 
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Create a new billing record
    /// </summary>
    public async Task<SubscriptionBillingRecord> CreateAsync(SubscriptionBillingRecord record)
    {
        // CreateAsync always assigns a new id and overwrites any id the caller set. Calling it
        // twice with the same object therefore stores two separate documents.
        record.Id = DbObjectId.NewId();
        record.CreatedOnUtc = DateTime.UtcNow;
        record.UpdatedOnUtc = DateTime.UtcNow;
        
        return await SaveAsync(record);
    }

    /// <summary>
    /// Save a billing record (insert or update)
    /// </summary>
    private async Task<SubscriptionBillingRecord> SaveAsync(SubscriptionBillingRecord record)
    {
        // A new id is created only when the id is empty, so UpdateAsync on a record that never got
        // an id inserts a new document.
        if (record.Id == DbObjectId.Empty)
            record.Id = DbObjectId.NewId();
        
        // The stored document is replaced as a whole, so every field takes the object's current
        // value. With upsert, a missing id leads to an insert instead of a no-op.
        await DbCentre.SubscriptionBillingHistory.ReplaceAsync(record, upsert: true);
        return record;
    }

    /// <summary>
    /// Get billing record by ID
    /// </summary>
    public async Task<SubscriptionBillingRecord?> GetByIdAsync(DbObjectId recordId, DbObjectId merchantId)
    {
        // The merchant condition makes another merchant's record come back as null, the same
        // result as a missing record.
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.Id == recordId && r.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all billing records for a subscription
    /// </summary>
    public async Task<List<SubscriptionBillingRecord>> GetBySubscriptionIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        // Records are ordered newest billing date first.
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.SubscriptionId == subscriptionId && r.OwnerMerchantId == merchantId)
            .OrderByDescending(r => r.BillingDate)
            .ToListAsync();
    }

    /// <summary>
    /// Get billing record for specific period
    /// </summary>
    public async Task<SubscriptionBillingRecord?> GetBySubscriptionAndPeriodAsync(
        DbObjectId subscriptionId,
        DateTime periodStartUtc,
        DateTime periodEndUtc)
    {
        // Both period bounds must equal the stored values exactly, and there is no merchant
        // filter. If several records match, only one is returned.
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.SubscriptionId == subscriptionId 
                        && r.PeriodStartUtc == periodStartUtc 
                        && r.PeriodEndUtc == periodEndUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all failed billing records that can be retried
    /// </summary>
    public async Task<List<SubscriptionBillingRecord>> GetFailedRecordsForRetryAsync(DateTime asOfDateUtc)
    {
        // A record is retryable only when it is Failed, has fewer than three attempts (0, 1 or 2),
        // and has a retry date that is set and due. For example, a record with AttemptCount 3 is
        // skipped. The earliest due record comes first.
        return await DbCentre.SubscriptionBillingHistory
            .Where(r => r.Status == BillingStatus.Failed 
                        && r.AttemptCount < 3 
                        && r.NextRetryDateUtc != null 
                        && r.NextRetryDateUtc <= asOfDateUtc)
            .OrderBy(r => r.NextRetryDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get records by status
    /// </summary>
    public async Task<List<SubscriptionBillingRecord>> GetByStatusAsync(
        BillingStatus status,
        DbObjectId merchantId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100)
    {
        // The optional date bounds are added only when given, and both are inclusive.
        var query = DbCentre.SubscriptionBillingHistory.Where(r => r.Status == status && r.OwnerMerchantId == merchantId);
        
        if (fromDate.HasValue)
            query = query.Where(r => r.BillingDate >= fromDate.Value);
        
        if (toDate.HasValue)
            query = query.Where(r => r.BillingDate <= toDate.Value);
        
        // Ordering happens before Take, so the result holds the newest records up to the limit.
        return await query.OrderByDescending(r => r.BillingDate).Take(limit).ToListAsync();
    }

    /// <summary>
    /// Update billing record
    /// </summary>
    public async Task<SubscriptionBillingRecord> UpdateAsync(SubscriptionBillingRecord record)
    {
        // Only UpdatedOnUtc is refreshed. CreatedOnUtc keeps whatever value the object carries.
        record.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(record);
    }

    /// <summary>
    /// Get total revenue for merchant
    /// </summary>
    public async Task<decimal> GetTotalRevenueAsync(DbObjectId merchantId, DateTime fromUtc, DateTime toUtc)
    {
        // Both range ends are inclusive. The summing runs in memory over the loaded list, and an
        // empty list gives 0.
        var records = await DbCentre.SubscriptionBillingHistory
            .Where(r => r.OwnerMerchantId == merchantId 
                        && r.Status == BillingStatus.Successful 
                        && r.BillingDate >= fromUtc 
                        && r.BillingDate <= toUtc)
            .ToListAsync();
        
        return records.Sum(r => r.Amount);
    }

    /// <summary>
    /// Get billing statistics
    /// </summary>
    public async Task<BillingStatistics> GetStatisticsAsync(DbObjectId merchantId, DateTime fromUtc, DateTime toUtc)
    {
        var records = await DbCentre.SubscriptionBillingHistory
            .Where(r => r.OwnerMerchantId == merchantId 
                        && r.BillingDate >= fromUtc 
                        && r.BillingDate <= toUtc)
            .ToListAsync();
        
        // TotalBillings counts every status, so other statuses raise it without adding to the
        // successful or failed counts. Average is guarded because it throws on an empty sequence.
        // For example, successful amounts 10, 20 and 30 give revenue 60 and an average of 20.
        return new BillingStatistics
        {
            TotalBillings = records.Count,
            SuccessfulBillings = records.Count(r => r.Status == BillingStatus.Successful),
            FailedBillings = records.Count(r => r.Status == BillingStatus.Failed),
            TotalRevenue = records.Where(r => r.Status == BillingStatus.Successful).Sum(r => r.Amount),
            AverageTransactionValue = records.Where(r => r.Status == BillingStatus.Successful).Any() 
                ? records.Where(r => r.Status == BillingStatus.Successful).Average(r => r.Amount)
                : 0
        };
    }
}
