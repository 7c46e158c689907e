/*
 * Plain data for a usage report: it computes nothing itself, so each figure is whatever the code
 * that fills it sets.
 */
namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>One TalvoRo account's usage over a period: its summary, daily totals, peak and growth.</summary>
public class UsageAnalytics
{
    /// <summary>
    /// Starts as an empty summary rather than null, so its fields can be read without a null check.
    /// </summary>
    public UsageSummary Summary { get; set; } = new();

    public decimal TotalUsage { get; set; }

    public Dictionary<TalvoRoUsageType, decimal> UsageByType { get; set; } = new();

    public Dictionary<DateTime, decimal> DailyUsage { get; set; } = new();

    public Dictionary<DateTime, int> DailyEventCount { get; set; } = new();

    public decimal PeakDayUsage { get; set; }

    /// <summary>
    /// Null until set, whereas PeakDayUsage has no such marker and reads zero.
    /// </summary>
    public DateTime? PeakUsageDate { get; set; }

    public List<string> TopUsageCategories { get; set; } = new();

    public decimal AverageDailyUsage { get; set; }

    public decimal AverageMonthlyUsage { get; set; }

    public decimal ProjectedMonthlyUsage { get; set; }

    public decimal UsageGrowthRate { get; set; }
}
