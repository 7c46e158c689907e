/*
 * Holds counts and amounts of usage events, overall and per TalvoRoUsageType, as plain data with
 * no sums of its own.
 */
namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>Totals of one TalvoRo account's usage events over a period, overall and by usage type.</summary>
public class UsageSummary
{
    public DbObjectId AccountId { get; set; }

    public DbObjectId MerchantId { get; set; }

    public int TotalEvents { get; set; }

    public int ProcessedEvents { get; set; }

    public int UnprocessedEvents { get; set; }

    public int BillingProcessedEvents { get; set; }

    public decimal TotalCost { get; set; }

    public decimal TotalUsageAmount { get; set; }

    public decimal AverageEventAmount { get; set; }

    /// <summary>
    /// Null until set, so an unset date doesn't read as the DateTime default of year one.
    /// </summary>
    public DateTime? LastEventDate { get; set; }

    /// <summary>
    /// The per-type dictionaries start empty, not null; a type that was never added has no key, so
    /// read them with TryGetValue or GetValueOrDefault.
    /// </summary>
    public Dictionary<TalvoRoUsageType, int> EventsByType { get; set; } = new();

    public Dictionary<TalvoRoUsageType, decimal> CostByType { get; set; } = new();

    public Dictionary<TalvoRoUsageType, decimal> UsageByType { get; set; } = new();

    public Dictionary<TalvoRoUsageType, int> EventCountByType { get; set; } = new();
}
