namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// How one TalvoRo account's usage moves over a period: against the period before it, day by day,
/// and as a fitted slope (TrendDirection, per day) with its strength.
/// </summary>
public class UsageTrends
{
    public DbObjectId AccountId { get; set; }

    public DbObjectId MerchantId { get; set; }

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }

    public TimePeriod Period { get; set; }

    public decimal TotalCost { get; set; }

    public decimal PreviousPeriodCost { get; set; }

    public decimal ChangePercent { get; set; }

    public bool IsIncreasing { get; set; }

    /// <summary>INCREASING, DECREASING or STABLE against the previous period.</summary>
    public string? TrendLabel { get; set; }

    public decimal TrendDirection { get; set; }

    public decimal TrendStrength { get; set; }

    public List<string> TrendInsights { get; set; } = new();

    public decimal TotalUsage { get; set; }

    public decimal AverageDailyUsage { get; set; }

    public decimal PeakDailyUsage { get; set; }

    public decimal ProjectedMonthlyUsage { get; set; }

    public string? TopUsageType { get; set; }

    public Dictionary<string, decimal> UsageByCategory { get; set; } = new();

    public Dictionary<TalvoRoUsageType, decimal> UsageByType { get; set; } = new();

    public Dictionary<DateTime, decimal> DailyTrend { get; set; } = new();

    public Dictionary<DateTime, decimal> TrendData { get; set; } = new();

    public Dictionary<DateTime, int> EventCountTrend { get; set; } = new();

    public List<UsageTrendPoint> DataPoints { get; set; } = new();
}

/// <summary>The usage of one period (a day) in a trend.</summary>
public class UsageTrendPoint
{
    public DateTime Period { get; set; }

    public int UsageCount { get; set; }

    public decimal TotalAmount { get; set; }
}

public enum TimePeriod
{
    Daily
}
