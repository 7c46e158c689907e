/*
 * Loads stored usage events for billing and builds usage analytics for one merchant account.
 * GetUnprocessedEventsAsync returns events not yet marked processed, optionally for one account,
 * oldest first. GetUsageAnalyticsAsync takes totals from GetUsageSummaryAsync and then reloads the
 * same account and date range itself to compute per-day figures, the peak day, top categories, a
 * 30-day average and a half-period growth rate. Both methods rethrow any failure as an
 * InvalidOperationException that keeps the original exception as its inner exception.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository implementation for TalvoRoUsageEvent with DbCentre-specific methods
/// Following the standard TorroZo repository pattern with repository-specific methods
/// Uses OmniChannel database for Sterling usage events
/// </summary>
public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
{
    /// <summary>
    /// Get all unprocessed events that need billing
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetUnprocessedEventsAsync(DbObjectId? accountId = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents.Where(e => e.IsProcessed == false);

            // Account-specific filter
            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                query = query.Where(e => e.AccountId == accountId.Value);

            // Sorting by EventTimestamp hands events to the caller oldest first.
            var events = await query.OrderBy(e => e.EventTimestamp).ToListAsync();

            var usageEvents = new TalvoRoUsageEventCollection();
            // When no rows match, the caller gets an empty collection rather than null.
            if (events != null && events.Any())
                usageEvents.AddRange(events);

            return usageEvents;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get unprocessed events: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get usage analytics for a merchant account
    /// </summary>
    public async Task<UsageAnalytics> GetUsageAnalyticsAsync(DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // This exception is thrown inside the try block, so the catch below rewraps it as an
            // InvalidOperationException.
            if (accountId.IsNullOrEmpty())
                throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));

            var summary = await GetUsageSummaryAsync(accountId, fromDate, toDate);
            // TotalUsage and UsageByType reuse the summary's totals; only the fields set below
            // come from the raw events.
            var analytics = new UsageAnalytics { Summary = summary, TotalUsage = summary.TotalCost, UsageByType = summary.CostByType };

            var query = DbCentre.TalvoRoUsageEvents.Where(e => e.AccountId == accountId);
            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);
            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await query.ToListAsync();

            // With no events, the daily, peak, category, average and growth fields keep their
            // defaults.
            if (events != null && events.Any())
            {
                // Calculate daily usage
                analytics.DailyUsage = events.GroupBy(e => e.EventTimestamp.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.TotalCost));

                // Grouping by calendar date again gives the same keys as DailyUsage, but counts
                // events instead of summing cost.
                analytics.DailyEventCount = events.GroupBy(e => e.EventTimestamp.Date)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Find peak usage day
                if (analytics.DailyUsage.Any())
                {
                    var peakDay = analytics.DailyUsage.OrderByDescending(kv => kv.Value).First();
                    analytics.PeakDayUsage = peakDay.Value;
                    analytics.PeakUsageDate = peakDay.Key;
                }

                // Top usage categories
                analytics.TopUsageCategories = events.GroupBy(e => e.UsageType.ToString())
                    .OrderByDescending(g => g.Sum(e => e.TotalCost))
                    .Take(5)
                    .Select(g => g.Key)
                    .ToList();

                // Calculate average monthly usage
                var totalDays = (toDate ?? DateTime.UtcNow).Subtract(fromDate ?? events.Min(e => e.EventTimestamp))
                    .TotalDays;
                // The total is scaled to a 30-day month over the elapsed span, which may be
                // fractional. For example, a cost of 600 over 60 days gives 300. A span of zero or
                // less yields 0.
                analytics.AverageMonthlyUsage = totalDays > 0 ? summary.TotalCost * 30 / (decimal)totalDays : 0;

                // Calculate growth rate (simple comparison of first and second half of the period)
                if (analytics.DailyUsage.Count > 2)
                {
                    var sortedDates = analytics.DailyUsage.Keys.OrderBy(d => d).ToList();
                    // Integer division puts the odd middle day in the second half. With 5 days,
                    // the first two are compared with the last three.
                    var firstHalf =
                        sortedDates.Take(sortedDates.Count / 2).Sum(d => analytics.DailyUsage[d]);
                    var secondHalf =
                        sortedDates.Skip(sortedDates.Count / 2).Sum(d => analytics.DailyUsage[d]);
                    // For example, a first half of 100 and a second half of 150 gives 50
                    // (percent). A first half of zero gives 0.
                    analytics.UsageGrowthRate = firstHalf > 0 ? (secondHalf - firstHalf) / firstHalf * 100 : 0;
                }
            }

            return analytics;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage analytics: {ex.Message}", ex);
        }
    }
}
