/*
 * Reads usage events for a merchant or an account from DbCentre.TalvoRoUsageEvents. It returns
 * them either as a timestamp-sorted collection or as dictionaries grouped by calendar day or usage
 * type. Each method filters in the database, loads the matches with ToListAsync, then shapes them
 * in memory. Any exception, including argument checks thrown inside the try, reaches callers as an
 * InvalidOperationException whose inner exception is the cause.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
{
    public async Task<TalvoRoUsageEventCollection> GetByMerchantAsync(DbObjectId merchantId)
    {
        try
        {
            // An empty merchant id returns an empty collection without querying the store.
            if (merchantId.IsNullOrEmpty())
                return new TalvoRoUsageEventCollection();

            // Sorted newest first.
            var events = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.MerchantId == merchantId)
                .OrderByDescending(e => e.EventTimestamp)
                .ToListAsync();

            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
            {
                collection.AddRange(events);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events by merchant: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoUsageEventCollection> GetByBillingPeriodAsync(
        DbObjectId accountId,
        DateTime startDate,
        DateTime endDate)
    {
        try
        {
            // This ArgumentException is caught by the surrounding catch, so callers receive it
            // wrapped as the inner exception.
            if (accountId.IsNullOrEmpty())
                throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));

            // Both bounds are inclusive and results run oldest first. An endDate of midnight
            // therefore includes events stamped exactly at midnight but none later that day.
            var events = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId &&
                            e.EventTimestamp >= startDate &&
                            e.EventTimestamp <= endDate)
                .OrderBy(e => e.EventTimestamp)
                .ToListAsync();

            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
            {
                collection.AddRange(events);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events for billing period: {ex.Message}", ex);
        }
    }

    public async Task<Dictionary<DateTime, List<TalvoRoUsageEvent>>> GetEventsGroupedByDateAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            if (accountId.IsNullOrEmpty())
                return new Dictionary<DateTime, List<TalvoRoUsageEvent>>();

            var queryable = DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId);

            // Each optional bound is inclusive; omitting one leaves that side of the range open.
            if (fromDate.HasValue)
                queryable = queryable.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                queryable = queryable.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await queryable.ToListAsync();

            // Grouping runs in memory on the date part of the timestamp, so events at 10:00 and
            // 23:59 on one day share a key. No ordering is applied, so events in a group keep the
            // order the store returned them. Days without events have no key.
            return events?.GroupBy(e => e.EventTimestamp.Date)
                .ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<DateTime, List<TalvoRoUsageEvent>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events grouped by date: {ex.Message}", ex);
        }
    }

    public async Task<Dictionary<TalvoRoUsageType, List<TalvoRoUsageEvent>>> GetEventsGroupedByTypeAsync(
        DbObjectId? accountId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            IMongoQuery<TalvoRoUsageEvent> queryable = DbCentre.TalvoRoUsageEvents;

            // Unlike the date grouping, a missing or empty account id does not return early; it
            // drops the account filter, so groups span every account.
            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                queryable = queryable.Where(e => e.AccountId == accountId.Value);

            if (fromDate.HasValue)
                queryable = queryable.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                queryable = queryable.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await queryable.ToListAsync();

            // Usage types with no matching events are absent from the dictionary rather than
            // mapped to empty lists.
            return events?.GroupBy(e => e.UsageType)
                .ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<TalvoRoUsageType, List<TalvoRoUsageEvent>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events grouped by type: {ex.Message}", ex);
        }
    }
}
