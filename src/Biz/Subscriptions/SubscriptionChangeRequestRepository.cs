using System.Linq.Expressions;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

/// <summary>
/// AUDIT & TRACKING REPOSITORY for Subscription Change Requests (Upgrades & Downgrades)
///
/// IMPORTANT: This is an AUDIT/TRACKING collection, NOT for resolving active subscriptions!
/// 
/// PURPOSE:
/// - AUDIT: Maintains complete history of all subscription plan changes
/// - TRACKING: Tracks pending/completed/cancelled change requests
/// - DOWNGRADE SCHEDULING: Downgrades are scheduled for next renewal cycle
/// - LEGAL COMPLIANCE: Provides audit trail for billing disputes and compliance
/// 
/// ⚠️ DO NOT USE FOR:
/// - Resolving current limits for active subscriptions
/// - Real-time billing calculations
/// - Authorization decisions
/// </summary>
public class SubscriptionChangeRequestRepository : PlatformDbRepository
{
    public SubscriptionChangeRequestRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    /// <summary>
    /// Creates a new subscription change request (upgrade or downgrade).
    /// </summary>
    public async Task<SubscriptionChangeRequest> CreateAsync(SubscriptionChangeRequest changeRequest)
    {
        // Any id or request time set by the caller is overwritten. This means a passed-in object
        // always becomes a new record with a server-side UTC timestamp.
        changeRequest.Id = DbObjectId.NewId();
        changeRequest.RequestedOnUtc = DateTime.UtcNow;

        // The true flag is taken to allow an insert, because the id was only just generated and no
        // document with it exists yet.
        await DbCentre.SubscriptionChangeRequests.ReplaceAsync(changeRequest, true);
        return changeRequest;
    }

    /// <summary>
    /// Gets a change request by ID
    /// </summary>
    public async Task<SubscriptionChangeRequest?> GetByIdAsync(DbObjectId changeRequestId, DbObjectId merchantId)
    {
        // Both the request id and the merchant id must match, so a request owned by another
        // merchant returns null. It is treated the same as a request that does not exist.
        return await DbCentre.SubscriptionChangeRequests
            .Where(r => r.Id == changeRequestId && r.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets all change requests for a subscription, newest first
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetBySubscriptionIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        return await DbCentre.SubscriptionChangeRequests
            .Where(r => r.SubscriptionId == subscriptionId 
                     && r.OwnerMerchantId == merchantId)
            .OrderByDescending(r => r.RequestedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets pending change requests whose scheduled effective date is on or before the given date
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetPendingChangeRequestsDueAsync(DateTime asOfDateUtc)
    {
        return await DbCentre.SubscriptionChangeRequests
            .Where(r => r.Status == SubscriptionChangeStatus.Pending
                     && r.ScheduledEffectiveDateUtc != null
                     && r.ScheduledEffectiveDateUtc <= asOfDateUtc)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all pending change requests (scheduled effective date has been reached or is today)
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetPendingChangesAsync()
    {
        // The cutoff is read once, so every document in the query is compared against the same
        // instant. This matches GetPendingChangeRequestsDueAsync called with the current UTC time.
        var now = DateTime.UtcNow;
        return await DbCentre.SubscriptionChangeRequests
            .Where(r => r.Status == SubscriptionChangeStatus.Pending
                     && r.ScheduledEffectiveDateUtc != null
                     && r.ScheduledEffectiveDateUtc <= now)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets pending change requests for a subscription
    /// </summary>
    public async Task<List<SubscriptionChangeRequest>> GetPendingBySubscriptionIdAsync(DbObjectId subscriptionId, DbObjectId merchantId)
    {
        return await DbCentre.SubscriptionChangeRequests
            .Where(r => r.SubscriptionId == subscriptionId 
                     && r.OwnerMerchantId == merchantId
                     && r.Status == SubscriptionChangeStatus.Pending)
            .OrderBy(r => r.ScheduledEffectiveDateUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Updates a change request
    /// </summary>
    public async Task<SubscriptionChangeRequest> UpdateAsync(SubscriptionChangeRequest changeRequest)
    {
        // The false flag replaces the stored document as a whole instead of inserting one. The
        // entity passed in must carry every field that should be kept.
        await DbCentre.SubscriptionChangeRequests.ReplaceAsync(changeRequest, false);
        return changeRequest;
    }

    /// <summary>
    /// Deletes a change request
    /// </summary>
    public async Task DeleteAsync(DbObjectId changeRequestId, DbObjectId merchantId)
    {
        // The filter also matches on the merchant, so an id that belongs to another merchant
        // deletes nothing. No error is raised in that case.
        await DbCentre.SubscriptionChangeRequests
            .Where(r => r.Id == changeRequestId && r.OwnerMerchantId == merchantId)
            .DeleteAsync();
    }

    /// <summary>
    /// Gets change request statistics
    /// </summary>
    public async Task<ChangeRequestStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        var requests = await DbCentre.SubscriptionChangeRequests
            .Where(r => r.OwnerMerchantId == merchantId)
            .ToListAsync();

        // Every request for the merchant is loaded and counted in memory, so the cost grows with
        // the merchant's whole history. A request can fall under both a status count and a
        // change-type count, so the status counts and the type counts each need not add up to the
        // total.
        return new ChangeRequestStatistics
        {
            TotalRequests = requests.Count,
            PendingRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Pending),
            CompletedRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Completed),
            CancelledRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Cancelled),
            FailedRequests = requests.Count(r => r.Status == SubscriptionChangeStatus.Failed),
            TotalUpgrades = requests.Count(r => r.ChangeType == SubscriptionChangeType.Upgrade),
            TotalDowngrades = requests.Count(r => r.ChangeType == SubscriptionChangeType.Downgrade)
        };
    }
}
