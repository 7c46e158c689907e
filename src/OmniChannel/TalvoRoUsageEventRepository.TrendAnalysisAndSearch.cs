using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel
{
    /// <summary>
    /// Repository for TalvoRo Usage Event operations
    /// Provides specialized queries for usage analytics and trend analysis
    /// </summary>
    public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
    {
        /// <summary>
        /// Get usage trends for a specific account within a date range
        /// </summary>
        /// <param name="accountId">Account ID</param>
        /// <param name="fromDate">Start date for trend analysis</param>
        /// <param name="toDate">End date for trend analysis</param>
        /// <returns>Usage trends with trend analysis</returns>
        public async Task<UsageTrends> GetUsageTrendsAsync(DbObjectId accountId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // A null or empty account is rejected before any query, and the resulting
                // ArgumentException is wrapped like every other failure below.
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));

                // Both ends of the range are inclusive, so an event stamped exactly at toDate is
                // counted.
                var events = await DbCentre.TalvoRoUsageEvents
                    .Where(e => e.AccountId == accountId && 
                               e.EventTimestamp >= fromDate && 
                               e.EventTimestamp <= toDate)
                    .ToListAsync();

                var trends = new UsageTrends
                {
                    AccountId = accountId,
                    MerchantId = events?.FirstOrDefault()?.MerchantId ?? DbObjectId.Empty
                };

                // With no events, the trends come back with no trend data and no insights.
                if (events != null && events.Any())
                {                // Group usage by day for trend analysis
                    // Days are keyed by calendar date, and days with no events get no entry at
                    // all.
                    trends.TrendData = events
                        .GroupBy(e => e.EventTimestamp.Date)
                        .ToDictionary(g => g.Key, g => g.Sum(e => e.TotalCost));

                    // Calculate event count trends by day
                    trends.EventCountTrend = events
                        .GroupBy(e => e.EventTimestamp.Date)
                        .ToDictionary(g => g.Key, g => g.Count());

                    // Simple trend analysis
                    if (trends.TrendData.Count > 1)
                    {                        var orderedData = trends.TrendData.OrderBy(kv => kv.Key).ToList();
                        // Each x is the day's position in date order (0..n-1), not its actual
                        // date, so gaps between days are closed up. With at least two days, the
                        // slope's denominator n*sumX2 - sumX^2 is never zero.
                        var n = orderedData.Count;
                        var sumX = Enumerable.Range(0, n).Sum();
                        var sumY = orderedData.Sum(kv => (double)kv.Value);
                        // Worked example: daily totals 10, 20, 30 give n=3, sumX=3, sumY=60,
                        // sumXY=80 and sumX2=5, so slope = (240-180)/(15-9) = 10 per day.
                        var sumXY = Enumerable.Range(0, n).Select(i => i * (double)orderedData[i].Value).Sum();
                        var sumX2 = Enumerable.Range(0, n).Sum(i => i * i);

                        // Linear regression for trend slope
                        var slope = ((n * sumXY) - (sumX * sumY)) / 
                                   ((n * sumX2) - (sumX * sumX));

                        // Calculate trend direction and strength
                        trends.TrendDirection = (decimal)slope;
                        
                        // Calculate trend strength (R-squared approximation)
                        var yMean = sumY / n;
                        // When every day has the same total, ssTot is 0, and strength is set to 0
                        // instead of dividing by zero.
                        var ssTot = orderedData.Sum(kv => Math.Pow((double)kv.Value - yMean, 2));
                        var ssRes = Enumerable.Range(0, n)
                            .Select(i => Math.Pow((double)orderedData[i].Value - (yMean + slope * (i - (double)sumX / n)), 2))
                            .Sum();
                        
                        // This is 1 - ssRes/ssTot, measured around the fitted line yMean + slope*(i - mean i).
                        trends.TrendStrength = ssTot > 0 ? (decimal)(1 - (ssRes / ssTot)) : 0;
                    }

                    // Add trend insights
                    if (trends.TrendDirection > 0)
                    {
                        // With only one day of data, the slope and strength are never computed, so
                        // these insights read whatever values trends already holds.
                        trends.TrendInsights.Add("Usage is trending upward");
                    }
                    else if (trends.TrendDirection < 0)
                    {
                        trends.TrendInsights.Add("Usage is trending downward");
                    }
                    else
                    {
                        trends.TrendInsights.Add("Usage is relatively stable");
                    }

                    // The thresholds are strict: a strength of exactly 0.7 is rated moderate, and
                    // exactly 0.3 is rated weak.
                    if (trends.TrendStrength > 0.7m)
                    {
                        trends.TrendInsights.Add("Strong trend pattern detected");
                    }
                    else if (trends.TrendStrength > 0.3m)
                    {
                        trends.TrendInsights.Add("Moderate trend pattern detected");
                    }
                    else
                    {
                        trends.TrendInsights.Add("Weak or no clear trend pattern");
                    }
                }

                return trends;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and its message is folded
                // into the new one.
                throw new InvalidOperationException($"Failed to get usage trends: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Search usage events with collection results
        /// </summary>
        /// <param name="searchTerm">Search term to match against event description and service name</param>
        /// <param name="accountId">Optional account ID to filter by</param>
        /// <returns>Collection of usage events matching search criteria</returns>
        public async Task<TalvoRoUsageEventCollection> SearchUsageEventsAsync(string searchTerm, DbObjectId? accountId = null)
        {
            try
            {
                // A blank term returns an empty collection instead of matching every event.
                if (string.IsNullOrWhiteSpace(searchTerm))
                    return new TalvoRoUsageEventCollection();

                var query = DbCentre.TalvoRoUsageEvents
                    .Where(e => e.EventDescription.Contains(searchTerm) || 
                               e.ServiceName.Contains(searchTerm));

                // A null account or an empty account searches across all accounts.
                if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
                {
                    query = query.Where(e => e.AccountId == accountId.Value);
                }

                // Newest events come first.
                var events = await query.OrderByDescending(e => e.EventTimestamp).ToListAsync();
                
                var collection = new TalvoRoUsageEventCollection();
                if (events != null && events.Any())
                {
                    collection.AddRange(events);
                }

                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to search usage events: {ex.Message}", ex);
            }
        }
    }
}
