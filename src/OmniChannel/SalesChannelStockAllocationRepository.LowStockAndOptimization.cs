/*
 * Finds stock allocations that need attention and returns them as a collection. Two queries share
 * one flow: select allocations at or below their minimum threshold, or with enabled alerts that
 * hold entries, then optionally narrow by merchant, sort, and copy the results into a new
 * collection. The optimization query also selects LowStock status and can filter by strategy. Any
 * failure is rethrown as InvalidOperationException, with the original kept as the inner exception.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class SalesChannelStockAllocationRepository: PlatformDbRepository,ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// Get low stock allocation alerts with filtering
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetLowStockAllocationsAsync(
        DbObjectId? merchantId = null)
    {
        try
        {
            // The threshold test is inclusive, so quantity 5 with threshold 5 is selected. Enabled
            // alerts count only when at least one alert exists.
            var query = DbCentre.SalesChannelStockAllocations
                .Where(a => (a.AlertsEnabled == true && a.Alerts.Any()) ||
                           a.CurrentAllocatedQuantity <= a.MinimumStockThreshold);
            
            // Apply filters
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(a => a.MerchantId == merchantId.Value);
            // Order by allocation percentage (highest first), then by stock level
            var results = await query
                .OrderByDescending(a =>a.AllocationPercentage)
                .ThenBy(a => a.CurrentAllocatedQuantity)
                .ToListAsync();
            
            var collection = new SalesChannelStockAllocationCollection();
            // No matches produce an empty collection, so callers never receive null.
            if (results != null && results.Any())
                collection.AddRange(results);
            return collection;
        }
        catch (Exception ex)
        {
            // Callers see a single exception type and can reach the database error through
            // InnerException.
            throw new InvalidOperationException($"Failed to get low stock allocations: {ex.Message}", ex);
        }
    }
    
    /// <summary>
    /// Get allocations that need optimization
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetOptimizationCandidatesAsync(
        DbObjectId? merchantId = null,
        StockAllocationStrategy? strategy = null)
    {
        try
        {
            // Because && binds tighter than ||, the last clause reads as (AlertsEnabled &&
            // Alerts.Any()), the same test as in the low-stock query.
            var query = DbCentre.SalesChannelStockAllocations
                .Where(a => a.CurrentAllocatedQuantity <= a.MinimumStockThreshold 
                            || a.StockStatus == SalesChannelStockStatus.LowStock
                            || a.AlertsEnabled && a.Alerts.Any());
            
            // Apply filters
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(a => a.MerchantId == merchantId.Value);
                
            // With no strategy given, allocations of every strategy stay in the result.
            if (strategy.HasValue)
                query = query.Where(a => a.AllocationStrategy == strategy.Value);
            
            // Order by allocated quantity (lowest first), then by allocation percentage
            var results = await query
                .OrderBy(a => a.CurrentAllocatedQuantity)
                .ThenByDescending(a => a.AllocationPercentage)
                .ToListAsync();

            var collection = new SalesChannelStockAllocationCollection();
            if (results != null && results.Any())
                collection.AddRange(results);
            return collection;
        }
        catch (Exception ex)
        {
            // The message prefix tells apart which of the two queries failed.
            throw new InvalidOperationException($"Failed to get optimization candidates: {ex.Message}", ex);
        }
    }
    
}
