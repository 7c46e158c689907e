/*
 * Summarizes a merchant's shipping providers as settable fields, with usage, cost and performance
 * keyed by DbObjectId, while the most-used and best-performing providers are held as strings.
 */
using TorroZo;

namespace TorroZo.Data.Platform.OmniChannel;

public class MerchantProviderAnalytics
{
    public int TotalConfiguredProviders { get; set; }
    public int EnabledProviders { get; set; }
    public decimal AverageDeliveryTime { get; set; }
    public decimal TotalShippingCost { get; set; }
    /// <summary>
    /// Nullable with no default, so it stays null until set, as does BestPerformingProvider.
    /// </summary>
    public string? MostUsedProvider { get; set; }
    public string? BestPerformingProvider { get; set; }
    
    public Dictionary<DbObjectId, int> UsageByProvider { get; set; } = new();
    public Dictionary<DbObjectId, decimal> CostByProvider { get; set; } = new();
    public Dictionary<DbObjectId, decimal> PerformanceByProvider { get; set; } = new();
}
