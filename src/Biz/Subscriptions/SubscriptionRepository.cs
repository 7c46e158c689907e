/*
 * Stores and queries subscription records in the platform database's Subscriptions collection.
 * Most lookups filter by owning merchant, so one merchant cannot read or delete another's records.
 * Only the status and trial overloads without a merchant argument, and the billing scan, span all
 * merchants. CreateAsync and UpdateAsync stamp timestamps and then share the private SaveAsync,
 * which writes the whole document back with ReplaceAsync. Billing and trial queries return results
 * oldest-date first, while listing queries return newest first.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>
/// Repository for managing subscription lifecycle and billing operations
/// </summary>
public class SubscriptionRepository : PlatformDbRepository
{
    public SubscriptionRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Create a new subscription
    /// </summary>
    public async Task<Subscription> CreateAsync(Subscription subscription)
    {
        // Any Id already on the object is overwritten, so this call always produces a new record
        // rather than replacing an existing one.
        subscription.Id = DbObjectId.NewId();
        subscription.CreatedOnUtc = DateTime.UtcNow;
        // Each timestamp takes its own reading of DateTime.UtcNow, so CreatedOnUtc and
        // UpdatedOnUtc can differ slightly.
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(subscription);
    }

    /// <summary>
    /// Save or update a subscription
    /// </summary>
    private async Task<Subscription> SaveAsync(Subscription subscription)
    {
        // CreateAsync has already assigned an Id, so this branch only matters when UpdateAsync is
        // handed an object whose Id was never set.
        if (subscription.Id == DbObjectId.Empty)
        {
            subscription.Id = DbObjectId.NewId();
        }

        // The full document is written back, so any field left unset on the passed object is
        // stored in that state.
        await DbCentre.Subscriptions.ReplaceAsync(subscription, true);
        return subscription;
    }

    /// <summary>
    /// Get subscription by ID
    /// </summary>
    public async Task<Subscription?> GetByIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        // Matching on merchant as well as Id makes a valid Id belonging to another merchant return
        // null.
        return await DbCentre.Subscriptions
            .Where(s => s.OwnerMerchantId == merchantId && s.Id == subscriptionId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get subscription by subscription number (for display)
    /// </summary>
    public async Task<Subscription?> GetBySubscriptionNumberAsync(string subscriptionNumber, DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.SubscriptionNumber == subscriptionNumber && s.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all subscriptions for a customer
    /// </summary>
    public async Task<List<Subscription>> GetByCustomerIdAsync(
        DbObjectId customerId,
        DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get all subscriptions for a product
    /// </summary>
    public async Task<List<Subscription>> GetByProductIdAsync(
        DbObjectId productId,
        DbObjectId merchantId)
    {
        return await DbCentre.Subscriptions
            .Where(s => s.ProductId == productId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.CreatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get subscriptions by status
    /// </summary>
    public async Task<List<Subscription>> GetByStatusAsync(
        SubscriptionStatus status,
        DbObjectId merchantId,
        int limit = 100)
    {
        // This per-merchant overload returns at most 100 rows by default, with the most recently
        // updated first.
        return await DbCentre.Subscriptions
            .Where(s => s.Status == status && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get all subscriptions by status across all merchants (for admin/operational purposes)
    /// </summary>
    public async Task<List<Subscription>> GetByStatusAsync(SubscriptionStatus status, int limit = 1000)
    {
        // This overload has no merchant filter and a larger default limit of 1000.
        return await DbCentre.Subscriptions
            .Where(s => s.Status == status)
            .OrderByDescending(s => s.UpdatedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get subscriptions due for billing (for scheduled billing task)
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(DateTime asOfDateUtc)
    {
        // Both bounds are inclusive, so a subscription due exactly at asOfDateUtc is included.
        // Past-due subscriptions stay in the scan, so they are picked up again on each run until
        // their status or next billing date changes.
        return await DbCentre.Subscriptions
            .Where(
                s => s.NextBillingDateUtc != null &&
                     s.NextBillingDateUtc <= asOfDateUtc &&
                     (s.Status == SubscriptionStatus.Active ||
                      s.Status == SubscriptionStatus.Trialing ||
                      s.Status == SubscriptionStatus.PastDue))
            .OrderBy(s => s.NextBillingDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get subscriptions with trials expiring soon (for trial reminder task)
    /// </summary>
    public async Task<List<Subscription>> GetExpiringTrialsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // The window is inclusive at both ends, and subscriptions without a trial end date are
        // excluded.
        return await DbCentre.Subscriptions
            .Where(
                s => s.Status == SubscriptionStatus.Trialing &&
                     s.TrialEndUtc != null &&
                     s.TrialEndUtc >= fromUtc &&
                     s.TrialEndUtc <= toUtc)
            .OrderBy(s => s.TrialEndUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Get all subscriptions with trials expiring soon across all merchants (for operational tasks)
    /// </summary>
    public async Task<List<Subscription>> GetExpiringTrialsAsync(int warningDays)
    {
        // With warningDays = 7, the window runs from now to exactly 168 hours later. A negative
        // value puts futureDate before now, and nothing matches.
        var now = DateTime.UtcNow;
        var futureDate = now.AddDays(warningDays);

        return await DbCentre.Subscriptions
            .Where(
                s => s.Status == SubscriptionStatus.Trialing &&
                     s.TrialEndUtc != null &&
                     s.TrialEndUtc >= now &&
                     s.TrialEndUtc <= futureDate)
            .OrderBy(s => s.TrialEndUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Update subscription
    /// </summary>
    public async Task<Subscription> UpdateAsync(Subscription subscription)
    {
        // Only UpdatedOnUtc is refreshed here; CreatedOnUtc keeps whatever value the passed object
        // carries.
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(subscription);
    }


    /// <summary>
    /// Delete subscription
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        // Returns false when the record does not exist or belongs to another merchant.
        var subscription = await GetByIdAsync(subscriptionId, merchantId);
        if (subscription == null)
            return false;

        // The delete repeats the merchant filter, so it stays scoped to the merchant even though
        // the lookup above already matched.
        var result = await DbCentre.Subscriptions
            .Where(s => s.Id == subscriptionId && s.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // If the record is removed between the lookup and this delete, the count is 0 and the
        // method returns false.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Count active subscriptions
    /// </summary>
    public async Task<long> CountActiveSubscriptionsAsync(DbObjectId merchantId)
    {
        // Trialing subscriptions count as active here, unlike ActiveSubscriptions in
        // GetStatisticsAsync, which counts only Active.
        return await DbCentre.Subscriptions
            .Where(
                s => s.OwnerMerchantId == merchantId &&
                     (s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Trialing))
            .CountAsync();
    }

    /// <summary>
    /// Get subscription statistics for merchant
    /// </summary>
    public async Task<SubscriptionStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        // Every subscription of the merchant is loaded, and all counts and sums below are computed
        // in memory from that one list.
        var subscriptions = await DbCentre.Subscriptions
            .Where(s => s.OwnerMerchantId == merchantId)
            .ToListAsync();

        // Recurring revenue adds up RecurringAmount for subscriptions that are both Active and
        // monthly. Other billing periods and trialing subscriptions contribute nothing, and no
        // conversion to a monthly figure is made.
        return new SubscriptionStatistics
        {
            TotalSubscriptions = subscriptions.Count,
            ActiveSubscriptions = subscriptions.Count(s => s.Status == SubscriptionStatus.Active),
            TrialingSubscriptions = subscriptions.Count(s => s.Status == SubscriptionStatus.Trialing),
            PastDueSubscriptions = subscriptions.Count(s => s.Status == SubscriptionStatus.PastDue),
            CancelledSubscriptions = subscriptions.Count(s => s.Status == SubscriptionStatus.Cancelled),
            TotalMonthlyRecurringRevenue = subscriptions
                .Where(s => s.Status == SubscriptionStatus.Active && s.BillingPeriod == BillingCyclePeriod.Monthly)
                .Sum(s => s.RecurringAmount)
        };
    }

    /// <summary>
    /// Query subscriptions with filters
    /// </summary>
    public async Task<(List<Subscription> subscriptions, long total)> QuerySubscriptionsAsync(
        DbObjectId merchantId,
        DbObjectId? customerId = null,
        DbObjectId? productId = null,
        SubscriptionStatus? status = null,
        int page = 1,
        int pageSize = 50)
    {
        var query = DbCentre.Subscriptions
            .Where(s => s.OwnerMerchantId == merchantId);

        // A null id or one for which IsNullOrEmpty is true leaves the customer filter off, so
        // results are not narrowed by customer.
        if (customerId.HasValue && !customerId.Value.IsNullOrEmpty())
        {
            query = query.Where(s => s.CustomerId == customerId.Value);
        }

        if (productId.HasValue && !productId.Value.IsNullOrEmpty())
        {
            query = query.Where(s => s.ProductId == productId.Value);
        }

        // Each filter is applied only when supplied, so with none supplied this returns every
        // subscription of the merchant, one page at a time.
        if (status.HasValue)
        {
            query = query.Where(s => s.Status == status.Value);
        }

        // The total is counted before paging, so it reflects every match and not just the returned
        // page.
        var total = await query.CountAsync();
        // Pages start at 1: with page = 3 and pageSize = 50, the query skips 100 rows and returns
        // rows 101 to 150.
        var subscriptions = await query
            .OrderByDescending(s => s.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return (subscriptions, total);
    }
}
