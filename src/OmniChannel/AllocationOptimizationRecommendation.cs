/*
 * Describes one suggested change to a stock allocation by its id, with reason code, text, quantity
 * and confidence, and no behavior.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public class AllocationOptimizationRecommendation
{
    public DbObjectId AllocationId { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, as does Description.
    /// </summary>
    public string ReasonCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal RecommendedQuantity { get; set; }
    public decimal ConfidenceScore { get; set; }
}
