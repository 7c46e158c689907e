/*
 * Declares storage for per-channel stock allocations, with create, update and delete by id, and
 * quantity queries and reservations by channel and SKU pair.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface ISalesChannelStockAllocationRepository
{
    Task<SalesChannelStockAllocation?> GetByIdAsync(string id);
    Task<List<SalesChannelStockAllocation>> ListAsync(int page = 1, int pageSize = 20, string? channelId = null, string? sku = null);
    Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation);
    Task<bool> UpdateAsync(SalesChannelStockAllocation allocation);
    Task<bool> DeleteAsync(string id);
    Task<int> GetAllocatedQuantityAsync(string channelId, string sku);
    /// <summary>
    /// Reserve and release both find an allocation by channel and SKU, take a quantity, and return
    /// a bool outcome.
    /// </summary>
    Task<bool> ReserveStockAsync(string channelId, string sku, int quantity);
    Task<bool> ReleaseStockAsync(string channelId, string sku, int quantity);
}
