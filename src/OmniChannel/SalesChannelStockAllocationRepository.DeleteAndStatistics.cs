/*
 * Deletes single stock allocations and computes summary figures over stored allocations, either
 * for one merchant or across all of them. Each method catches every exception, including its own
 * argument checks, and rethrows it as an InvalidOperationException that keeps the original message
 * and inner exception. Both statistics methods load all matching allocations into memory and
 * aggregate them there with LINQ, so their cost grows with the number of stored allocations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// MongoDB repository implementation for sales channel stock allocation operations
/// </summary>
public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// Delete stock allocation
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId allocationId)
    {
        try
        {
            // The ArgumentException thrown here is caught below, so callers receive it wrapped in
            // an InvalidOperationException.
            if (allocationId.IsNullOrEmpty()) throw new ArgumentException("Allocation ID cannot be null or empty", nameof(allocationId));
            var result = await DbCentre.SalesChannelStockAllocations.Where(a => a.Id == allocationId).DeleteAsync();
            // Deleting an id that matches nothing returns false rather than throwing.
            return result.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete stock allocation: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get allocation performance metrics
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetAllocationPerformanceMetricsAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // Starts from an always-true filter so the merchant filter can be appended only when
            // one is given.
            var query = DbCentre.SalesChannelStockAllocations.Where(a => true);

            // A null or empty merchant id leaves the query unfiltered, so metrics cover every
            // merchant.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(a => a.MerchantId == merchantId.Value);

            var allocations = await query.ToListAsync();
            var metrics = new Dictionary<string, decimal>();

            // With no matching allocations the dictionary is returned empty, not filled with
            // zeros.
            if (allocations != null && allocations.Any())
            {
                var totalAllocations = allocations.Count;
                var totalQuantity = allocations.Sum(a => a.AllocationQuantity);
                var allocatedQuantity = allocations.Sum(a => a.CurrentAllocatedQuantity);
                // The zero check avoids dividing by zero when every configured quantity is zero;
                // the result is a percentage of allocated over configured quantity.
                var allocationUtilization = totalQuantity > 0 ? allocatedQuantity / totalQuantity * 100 : 0;
                var averageAllocation = allocations.Average(a => a.AllocationQuantity);
                // The comparison uses "at or below", so an allocation sitting exactly on its
                // threshold counts as low stock. An out-of-stock allocation can be counted here
                // and in the out-of-stock count as well.
                var lowStockCount = allocations.Count(a => a.CurrentAllocatedQuantity <= a.MinimumStockThreshold);
                var outOfStockCount = allocations.Count(a => a.StockStatus == SalesChannelStockStatus.OutOfStock);

                metrics["TotalAllocations"] = totalAllocations;
                metrics["TotalQuantity"] = totalQuantity;
                metrics["AllocatedQuantity"] = allocatedQuantity;
                metrics["AllocationUtilization"] = allocationUtilization;
                metrics["AverageAllocation"] = averageAllocation;
                // Casting before dividing keeps the fraction: 3 low-stock allocations out of 12
                // give 3m / 12 * 100 = 25.
                metrics["LowStockPercentage"] = totalAllocations > 0 ? (decimal)lowStockCount / totalAllocations * 100 : 0;
                metrics["OutOfStockPercentage"] = totalAllocations > 0 ? (decimal)outOfStockCount / totalAllocations * 100 : 0;
            }

            return metrics;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocation performance metrics: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get allocation statistics
    /// </summary>
    public async Task<AllocationStatistics?> GetAllocationStatisticsAsync(DbObjectId merchantId)
    {
        try
        {
            if (merchantId.IsNullOrEmpty())
                throw new ArgumentException("Merchant ID cannot be null or empty", nameof(merchantId));

            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => a.MerchantId == merchantId)
                .ToListAsync();

            // TotalAvailableQuantity sums the configured AllocationQuantity, while
            // TotalAllocatedQuantity sums CurrentAllocatedQuantity. The null-coalescing operators
            // make each figure zero if the list is null.
            var statistics = new AllocationStatistics
            {
                TotalAllocations = allocations?.Count ?? 0,
                TotalAllocatedQuantity = allocations?.Sum(a => a.CurrentAllocatedQuantity) ?? 0,
                TotalAvailableQuantity = allocations?.Sum(a => a.AllocationQuantity) ?? 0,
                LowStockCount = allocations?.Count(a => a.CurrentAllocatedQuantity <= a.MinimumStockThreshold) ?? 0,
                OutOfStockCount = allocations?.Count(a => a.StockStatus == SalesChannelStockStatus.OutOfStock) ?? 0
            };

            // The two groupings are only assigned when allocations exist. Otherwise those
            // properties keep their default values from AllocationStatistics.
            if (allocations != null && allocations.Any())
            {
                // Counts allocations per fulfillment type. For example, three allocations of one
                // type and one of another give two entries, with counts 3 and 1.
                var allocationsByFulfillmentType = allocations
                    .GroupBy(a => a.FulfillmentType)
                    .ToDictionary(g => g.Key, g => g.Count());

                var allocationsByStrategy = allocations
                    .GroupBy(a => a.AllocationStrategy)
                    .ToDictionary(g => g.Key, g => g.Count());

                statistics.AllocationsByFulfillmentType = allocationsByFulfillmentType;
                statistics.AllocationsByStrategy = allocationsByStrategy;
            }

            // A statistics object is returned even when the merchant has no allocations, despite
            // the nullable return type.
            return statistics;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocation statistics: {ex.Message}", ex);
        }
    }
}
