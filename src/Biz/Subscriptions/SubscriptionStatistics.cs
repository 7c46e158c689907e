/*
 * Holds subscription counts by status and the total monthly recurring revenue as a plain settable
 * data holder; nothing here computes them.
 */
using TorroZo.Common.Platform.Biz.Subscriptions;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

#region Subscription Statistics

public class SubscriptionStatistics
{
    public int TotalSubscriptions { get; set; }
    public int ActiveSubscriptions { get; set; }
    public int TrialingSubscriptions { get; set; }
    public int PastDueSubscriptions { get; set; }
    public int CancelledSubscriptions { get; set; }
    /// <summary>
    /// Decimal keeps money totals exact, avoiding binary floating-point rounding.
    /// </summary>
    public decimal TotalMonthlyRecurringRevenue { get; set; }
}

#endregion
