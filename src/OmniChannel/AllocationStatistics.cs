/*
 * Aggregate counts and quantities for stock allocations, grouped by fulfillment type and by
 * strategy, held as settable properties.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public class AllocationStatistics
{
    public int TotalAllocations { get; set; }
    public decimal TotalAllocatedQuantity { get; set; }
    public decimal TotalAvailableQuantity { get; set; }
    public int LowStockCount { get; set; }
    public int OutOfStockCount { get; set; }
    
    /// <summary>
    /// Both breakdown dictionaries start empty, so a value with no allocations is absent rather
    /// than mapped to zero.
    /// </summary>
    public Dictionary<SalesChannelFulfillmentType, int> AllocationsByFulfillmentType { get; set; } = new();
    public Dictionary<StockAllocationStrategy, int> AllocationsByStrategy { get; set; } = new();
}
