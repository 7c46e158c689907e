/*
 * Finds pending high-cost usage events and compares an account's usage in one period with the
 * equally long period just before it. The high-amount query combines cost, an optional account,
 * unprocessed state and optional date bounds into one MongoDB filter. It returns at most the 50
 * newest matches. The trend method calls GetUsageAnalyticsAsync once for each period and builds
 * change, peak and label values from the two results.
 */
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Driver;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.OmniChannel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
{
    public async Task<TalvoRoUsageEventCollection> GetHighAmountEventsAsync(decimal threshold, TorroZo.DbObjectId? accountId = null,
        DateTime? fromDate = null, DateTime? toDate = null)
    {
        // Gte makes the threshold inclusive, so an event costing exactly 100 passes a threshold of
        // 100.
        var thresholdFilter = Builders<TalvoRoUsageEvent>.Filter.Gte(x => x.TotalCost, threshold);
        // Filter.Empty matches every document, so leaving out the account adds no restriction to
        // the And below.
        var accountFilter = accountId.HasValue ? Builders<TalvoRoUsageEvent>.Filter.Eq(x => x.AccountId, accountId.Value) : Builders<TalvoRoUsageEvent>.Filter.Empty;

        // Events with no IsProcessed field count as pending, as well as those where it is false.
        var pendingFilter = Builders<TalvoRoUsageEvent>.Filter.Or(
            Builders<TalvoRoUsageEvent>.Filter.Exists(x => x.IsProcessed, false),
            Builders<TalvoRoUsageEvent>.Filter.Eq(x => x.IsProcessed, false)
        );

        var filter = Builders<TalvoRoUsageEvent>.Filter.And(
            thresholdFilter,
            accountFilter,
            pendingFilter
        );

        if (fromDate.HasValue)
        {
            filter = Builders<TalvoRoUsageEvent>.Filter.And(filter,
                Builders<TalvoRoUsageEvent>.Filter.Gte(x => x.EventTimestamp, fromDate.Value));
        }

        if (toDate.HasValue)
        {
            filter = Builders<TalvoRoUsageEvent>.Filter.And(filter,
                Builders<TalvoRoUsageEvent>.Filter.Lte(x => x.EventTimestamp, toDate.Value));
        }

        // Sorting newest first before the limit keeps the 50 latest matches.
        var result = await this.GetCollectionAsync<TalvoRoUsageEvent>(filter, sortBy: () => Builders<TalvoRoUsageEvent>.Sort.Descending(x => x.EventTimestamp), limit: 50);
        return new TalvoRoUsageEventCollection(result);
    }

    public async Task<UsageTrends> GetUsageTrendsAsync(TorroZo.DbObjectId accountId, DateTime fromDate, DateTime toDate, string groupBy = "day")
    {
        var analytics = await GetUsageAnalyticsAsync(accountId, fromDate, toDate);
        
        // A window from day 10 to day 17 is 7 days long, so the previous window runs from day 3 to
        // day 10 and shares the boundary instant fromDate.
        var previousPeriodLength = toDate - fromDate;
        var previousFromDate = fromDate - previousPeriodLength;
        var previousToDate = fromDate;
        
        var previousAnalytics = await GetUsageAnalyticsAsync(accountId, previousFromDate, previousToDate);
        
        var totalCost = analytics.TotalUsage;
        var previousCost = previousAnalytics.TotalUsage;
        
        // A previous cost of 0 gives a change of 0, which avoids dividing by zero; a cost of 150
        // against 100 gives 50.
        var changePercent = previousCost > 0 ? ((totalCost - previousCost) / previousCost) * 100 : 0;

        // PeakDailyUsage falls back to 0 when there are no daily values.
        return new UsageTrends
        {
            AccountId = accountId,
            FromDate = fromDate,
            ToDate = toDate,
            TotalCost = totalCost,
            PreviousPeriodCost = previousCost,
            ChangePercent = changePercent,
            IsIncreasing = totalCost > previousCost,
            DailyTrend = analytics.DailyUsage,
            TotalUsage = analytics.TotalUsage,
            AverageDailyUsage = analytics.AverageDailyUsage,
            PeakDailyUsage = analytics.DailyUsage.Values.DefaultIfEmpty(0).Max(),
            UsageByCategory = analytics.UsageByType.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            TopUsageType = analytics.UsageByType.OrderByDescending(kv => kv.Value).FirstOrDefault().Key.ToString(),
            UsageByType = analytics.UsageByType,
            ProjectedMonthlyUsage = analytics.ProjectedMonthlyUsage,
            TrendLabel = totalCost > previousCost ? "INCREASING" : totalCost < previousCost ? "DECREASING" : "STABLE"
        };
    }
}
