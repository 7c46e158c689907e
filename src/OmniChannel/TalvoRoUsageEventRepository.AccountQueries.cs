using System.Linq.Expressions;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Query methods for TalvoRoUsageEvent repository
/// </summary>
public partial class TalvoRoUsageEventRepository
{
    /// <summary>
    /// Get events that are pending billing (not yet processed)
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetEventsPendingBilling(DbObjectId? accountId)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents.Where(e => e.IsProcessed == false);

            // A null or empty id means no account filter, so events for all accounts are
            // returned.
            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                query = query.Where(e => e.AccountId == accountId.Value);

            var events = await query.OrderBy(e => e.EventTimestamp).ToListAsync();

            var collection = new TalvoRoUsageEventCollection();
            // An empty result still yields an empty collection rather than null.
            if (events != null && events.Any())
                collection.AddRange(events);

            return collection;
        }
        catch (Exception ex)
        {
            // Wraps any failure, including query translation errors, keeping the original as the
            // inner exception.
            throw new InvalidOperationException($"Failed to get events pending billing: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get high-amount events for an account
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetAccountHighAmountEvents(
        DbObjectId? accountId,
        decimal threshold,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // Inclusive threshold: with a threshold of 100, an event costing exactly 100 is
            // returned.
            var query = DbCentre.TalvoRoUsageEvents.Where(e => e.TotalCost >= threshold);

            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                query = query.Where(e => e.AccountId == accountId.Value);

            // Both date bounds are inclusive, and either may be omitted to leave that side of the
            // range open.
            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await query.OrderByDescending(e => e.TotalCost).ToListAsync();

            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get high amount events: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get events grouped by usage type for an account
    /// </summary>
    public async Task<Dictionary<TalvoRoUsageType, List<TalvoRoUsageEvent>>> GetAccountEventsGroupedByType(
        DbObjectId? accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // Starts from a match-all filter so the optional account and date filters can be
            // chained onto one query; with no filters given, every event in the collection is
            // loaded.
            var query = DbCentre.TalvoRoUsageEvents.Where(e => true);

            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                query = query.Where(e => e.AccountId == accountId.Value);

            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await query.ToListAsync();

            if (events == null)
                return new Dictionary<TalvoRoUsageType, List<TalvoRoUsageEvent>>();

            // Only usage types that occur in the results get a key, so callers must not assume
            // every type is present.
            return events.GroupBy(e => e.UsageType).ToDictionary(g => g.Key, g => g.ToList());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events grouped by type: {ex.Message}", ex);
        }
    }
}
