/*
 * Carries usage analytics for an account as settable properties with no logic, so any aggregation
 * happens in the code that populates it.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public class AccountUsageAnalytics
{
    public decimal TotalUsage { get; set; }
    public decimal AverageMonthlyUsage { get; set; }
    public int TotalTransactions { get; set; }
    public decimal AverageTransactionSize { get; set; }
    public decimal PeakUsageDay { get; set; }
    public DateTime LastUsageDate { get; set; }
    
    public Dictionary<TalvoRoUsageType, decimal> UsageByType { get; set; } = new();
    /// <summary>
    /// Keyed by DateTime, so entries that differ only in time of day count as separate keys.
    /// </summary>
    public Dictionary<DateTime, decimal> DailyUsage { get; set; } = new();
    public List<string> TopUsageCategories { get; set; } = new();
}
