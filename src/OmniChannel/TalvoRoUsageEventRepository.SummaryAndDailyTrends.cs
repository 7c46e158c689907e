/*
 * Aggregates an account's usage events into per-type counts, billing summaries and daily trend
 * points. Each public method builds a query on DbCentre.TalvoRoUsageEvents, narrows it by account
 * and timestamp bounds, loads every match into memory with ToListAsync, then groups, counts and
 * sums with LINQ. Timestamp bounds are inclusive at both ends. Any failure, including an argument
 * check, is rethrown as InvalidOperationException with the original exception kept as inner.
 * GetUsageTrends buckets events by calendar day through GetTimePeriodKey.
 */
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Platform.OmniChannel;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;


namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository implementation for Sterling usage event management operations in the Platform.
/// Handles MongoDB-specific usage event CRUD operations with billing and analytics support.
/// </summary>
public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
{
    /// <summary>
    /// Gets usage events summary by type for an account
    /// </summary>
    public async Task<Dictionary<TalvoRoUsageType, int>> GetUsageEventsCountByType(
        DbObjectId? accountId, 
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // An always-true filter gives a query variable that the optional filters below can
            // each be chained onto.
            var mongoQuery = DbCentre.TalvoRoUsageEvents.Where(_ => true);
            
            // A null or empty account id applies no account filter, so counts span all accounts
            // instead of failing.
            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
            {
                mongoQuery = mongoQuery.Where(e => e.AccountId == accountId.Value);
            }
            
            if (fromDate.HasValue)
            {
                // Both bounds are inclusive, so an event stamped exactly at fromDate or toDate is
                // counted.
                mongoQuery = mongoQuery.Where(e => e.EventTimestamp >= fromDate.Value);
            }
            
            if (toDate.HasValue)
            {
                mongoQuery = mongoQuery.Where(e => e.EventTimestamp <= toDate.Value);
            }
            
            // Counting happens in memory after this load, so a wide range with no account filter
            // brings back every matching document.
            var events = await mongoQuery.ToListAsync();
            
            // Types with no events are left out of the result rather than mapped to zero; for
            // example, events of types A, A and B give {A: 2, B: 1}.
            return events?
                .GroupBy(e => e.UsageType)
                .ToDictionary(g => g.Key, g => g.Count()) ?? new Dictionary<TalvoRoUsageType, int>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events count by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets usage summary for billing purposes
    /// </summary>
    public async Task<UsageSummary> GetUsageSummary(
        DbObjectId accountId, 
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // This check fires inside the try, so callers receive an InvalidOperationException
            // wrapping the ArgumentException.
            if (accountId.IsNullOrEmpty())
                throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
            
            var mongoQuery = DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId);
            
            if (fromDate.HasValue)
            {
                mongoQuery = mongoQuery.Where(e => e.EventTimestamp >= fromDate.Value);
            }
            
            if (toDate.HasValue)
            {
                mongoQuery = mongoQuery.Where(e => e.EventTimestamp <= toDate.Value);
            }
            
            var events = await mongoQuery.ToListAsync();
            
            // MerchantId comes from the first event returned, or Empty when there are none. The
            // Any guards keep Max and Average from running on an empty list, which would throw;
            // with no events LastEventDate is null and AverageEventAmount is 0. For costs 2 and 4,
            // the total is 6 and the average is 3.
            var summary = new UsageSummary
            {
                AccountId = accountId,
                MerchantId = events?.FirstOrDefault()?.MerchantId ?? DbObjectId.Empty,
                TotalEvents = events?.Count ?? 0,
                ProcessedEvents = events?.Count(e => e.IsProcessed) ?? 0,
                UnprocessedEvents = events?.Count(e => !e.IsProcessed) ?? 0,
                TotalUsageAmount = events?.Sum(e => e.TotalCost) ?? 0,
                LastEventDate = events?.Any() == true ? events.Max(e => e.EventTimestamp) : null,
                AverageEventAmount = events?.Any() == true ? events.Average(e => e.TotalCost) : 0
            };
            
            // Calculate usage by type if events exist
            if (events?.Any() == true)
            {
                // Both maps are built only when events exist; otherwise they keep whatever
                // defaults UsageSummary gives them.
                summary.UsageByType = events
                    .GroupBy(e => e.UsageType)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.TotalCost));
                    
                summary.EventCountByType = events
                    .GroupBy(e => e.UsageType)
                    .ToDictionary(g => g.Key, g => g.Count());
            }
            
            return summary;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage summary: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets usage trends for a specific time period
    /// </summary>
    public async Task<UsageTrends> GetUsageTrends(
        DbObjectId accountId, 
        DateTime fromDate, 
        DateTime toDate)
    {
        try
        {
            // Unlike the other methods, accountId is not checked for empty here, and both dates
            // are required and inclusive.
            var mongoQuery = DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId 
                        && e.EventTimestamp >= fromDate 
                        && e.EventTimestamp <= toDate);
            
            var events = await mongoQuery.ToListAsync();
            
            var trends = new UsageTrends
            {
                AccountId = accountId,
                FromDate = fromDate,
                ToDate = toDate,
                Period = TimePeriod.Daily
            };
            
            // Only days that have events get a point, so gaps are not filled with zeros. For
            // example, events at 09:00 and 17:30 on one day and one event the next day give two
            // points, with counts 2 and 1, in day order. With no events, DataPoints keeps its
            // default.
            if (events?.Any() == true)
            {
                // Group by time period and calculate trends
                trends.DataPoints = events
                    .GroupBy(e => GetTimePeriodKey(e.EventTimestamp, TimePeriod.Daily))
                    .Select(g => new UsageTrendPoint
                    {
                        Period = g.Key,
                        UsageCount = g.Count(),
                        TotalAmount = g.Sum(e => e.TotalCost)
                    })
                    .OrderBy(p => p.Period)
                    .ToList();
            }
            
            return trends;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage trends: {ex.Message}", ex);
        }
    }

    /// <summary>The start of the period that a timestamp falls in: its day, for Daily.</summary>
    private static DateTime GetTimePeriodKey(DateTime timestamp, TimePeriod period) => timestamp.Date;
}
