/*
 * Reads and writes sales channel stock allocation records in the PlatformDb
 * SalesChannelStockAllocations collection, and adds filtered paging, grouping, metrics and bulk
 * maintenance on top. Every write goes through ReplaceAsync with the flag set to true, and the
 * bulk methods fetch each record with GetByIdAsync and save it through UpdateAsync. Each public
 * method wraps any exception in an InvalidOperationException whose message carries the inner
 * message, so an argument check fails as an InvalidOperationException with that check's exception
 * as its inner exception. Query methods return an empty collection rather than null when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.OmniChannel;
using MongoDB.Driver.Linq;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// MongoDB-based Repository implementation for Sales Channel Stock Allocation Engine
/// Handles data access operations for sales channel stock allocations and allocation engine functionality
/// </summary>
public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// Keeps no state of its own and passes the database centre and configuration to the base
    /// repository, which exposes them as DbCentre.
    /// </summary>
    public SalesChannelStockAllocationRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    { }

    #region Create, Update, Delete Operations

    /// <summary>
    /// Creates a new sales channel stock allocation
    /// </summary>
    public async Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation)
    {
        // ArgumentNullException is thrown inside this try block, so the caller receives it wrapped
        // in the InvalidOperationException below.
        try
        {
            if (allocation == null)
                throw new ArgumentNullException(nameof(allocation));

            // Generate ID if not provided
            if (allocation.Id.IsNullOrEmpty())
                allocation.Id = DbObjectId.NewId();

            // Set default values
            allocation.Status = EntityStatus.Active;
            // Status is forced to Active and both timestamps are reset, overwriting any values the
            // caller supplied, so a new record starts with CreatedOnUtc equal to UpdatedOnUtc.
            allocation.CreatedOnUtc = DateTime.UtcNow;
            allocation.UpdatedOnUtc = DateTime.UtcNow;
            
            // The caller's object is the one written and returned, including any Id generated
            // above.
            await DbCentre.SalesChannelStockAllocations.ReplaceAsync(allocation, true);
            return allocation;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to create stock allocation: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Updates an existing sales channel stock allocation
    /// </summary>
    public async Task<SalesChannelStockAllocation> UpdateAsync(SalesChannelStockAllocation allocation)
    {
        try
        {
            if (allocation == null)
                throw new ArgumentNullException(nameof(allocation));

            // A record without an Id is rejected here, and create is the only write path that
            // assigns one.
            if (allocation.Id.IsNullOrEmpty())
                throw new ArgumentException("Allocation ID cannot be null or empty for update operation", nameof(allocation));

            // Only the update timestamp is refreshed, so CreatedOnUtc and Status stay whatever the
            // passed object holds and are written back as they are.
            allocation.UpdatedOnUtc = DateTime.UtcNow;
            
            await DbCentre.SalesChannelStockAllocations.ReplaceAsync(allocation, true);
            return allocation;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update stock allocation: {ex.Message}", ex);
        }
    }

    #endregion

    #region Query Operations

    /// <summary>
    /// Gets all sales channel stock allocations
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetAllAsync()
    {
        try
        {
            // Loads the whole collection in one query, newest first, with no paging.
            var allocations = await DbCentre.SalesChannelStockAllocations
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            // This guard lets the method return an empty collection instead of null when nothing
            // comes back; the other query methods follow the same pattern.
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get all stock allocations: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets stock allocations filtered by various criteria with paging support
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(
        DbObjectId? merchantId = null,
        DbObjectId? salesChannelId = null,
        DbObjectId? productId = null,
        SalesChannelStockAllocationType? allocationType = null,
        SalesChannelFulfillmentType? fulfillmentType = null,
        SalesChannelStockStatus? stockStatus = null,
        bool? lowStockOnly = null,
        bool? alertsOnly = null,
        bool? restockRequiredOnly = null,
        int page = 1,
        int pageSize = 50,
        string sortBy = null,
        string sortDirection = null)
    {
        // Each supplied filter adds another Where clause, so the filters combine with AND, and a
        // null argument leaves that field unfiltered.
        try
        {
            // Start with base queryable
            var baseQuery = DbCentre.SalesChannelStockAllocations.AsQueryable();

            // Apply filters by chaining operations
            if (merchantId != null)
                baseQuery = baseQuery.Where(a => a.MerchantId == merchantId);

            if (salesChannelId != null)
                baseQuery = baseQuery.Where(a => a.SalesChannelId == salesChannelId);

            if (productId != null)
                baseQuery = baseQuery.Where(a => a.ProductId == productId);

            if (allocationType != null)
                baseQuery = baseQuery.Where(a => a.AllocationType == allocationType);

            if (fulfillmentType != null)
                baseQuery = baseQuery.Where(a => a.FulfillmentType == fulfillmentType);

            if (stockStatus != null)
                baseQuery = baseQuery.Where(a => a.StockStatus == stockStatus);

            // This compares quantities directly rather than checking the status field, so a row
            // can match here while its StockStatus says something else.
            if (lowStockOnly == true)
                baseQuery = baseQuery.Where(a => a.CurrentAllocatedQuantity <= a.MinimumStockThreshold);

            // This only keeps LowStock rows, so combining it with a different stockStatus filter
            // returns nothing.
            if (alertsOnly == true)
                baseQuery = baseQuery.Where(a => a.StockStatus == SalesChannelStockStatus.LowStock);

            // Matches the same three statuses as GetRestockRequiredAsync. LowStock is not among
            // them.
            if (restockRequiredOnly == true)
                baseQuery = baseQuery.Where(a => 
                    a.StockStatus == SalesChannelStockStatus.OutOfStock ||
                    a.StockStatus == SalesChannelStockStatus.AllocationExhausted ||
                    a.StockStatus == SalesChannelStockStatus.CriticalLow);

            // Apply sorting
            if (!string.IsNullOrEmpty(sortBy))
            {
                // Any value other than "desc" in any letter case, including null, sorts ascending.
                var isDescending = (sortDirection ?? "").ToLower() == "desc";
                
                // Keys are matched case-insensitively. "availablequantity" sorts by
                // CurrentAllocatedQuantity and "allocatedquantity" by AllocationQuantity, the other
                // way round from the totals methods. An unknown key falls back to newest first, even when
                // ascending was asked for.
                baseQuery = sortBy.ToLower() switch
                {
                    "createdonutc" => isDescending 
                        ? baseQuery.OrderByDescending(a => a.CreatedOnUtc)
                        : baseQuery.OrderBy(a => a.CreatedOnUtc),
                    "currentallocatedquantity" => isDescending
                        ? baseQuery.OrderByDescending(a => a.CurrentAllocatedQuantity)
                        : baseQuery.OrderBy(a => a.CurrentAllocatedQuantity),
                    "allocationquantity" => isDescending
                        ? baseQuery.OrderByDescending(a => a.AllocationQuantity)
                        : baseQuery.OrderBy(a => a.AllocationQuantity),
                    "availablequantity" => isDescending
                        ? baseQuery.OrderByDescending(a => a.CurrentAllocatedQuantity)
                        : baseQuery.OrderBy(a => a.CurrentAllocatedQuantity),
                    "allocatedquantity" => isDescending
                        ? baseQuery.OrderByDescending(a => a.AllocationQuantity)
                        : baseQuery.OrderBy(a => a.AllocationQuantity),
                    _ => baseQuery.OrderByDescending(a => a.CreatedOnUtc)
                };
            }
            else
            {
                // When no sort key is given, the order is newest first, the same as the
                // unknown-key fallback.
                baseQuery = baseQuery.OrderByDescending(a => a.CreatedOnUtc);
            }

            // Execute query with paging
            var skip = (page - 1) * pageSize;
            // Paging is 1-based and runs after filtering and sorting. For example, page 3 with
            // pageSize 20 skips 40 rows and returns rows 41 to 60, while page 1 with the default
            // 50 returns the first 50.
            var allocations = await baseQuery
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get filtered stock allocations: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets stock allocations for a specific merchant
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetByMerchantAsync(DbObjectId merchantId)
    {
        try
        {
            // Uses an exact equality match on the merchant id, newest first, and returns all
            // matching rows with no paging. The channel, product and variant lookups below work
            // the same way on their own fields.
            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => a.MerchantId == merchantId)
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get stock allocations for merchant {merchantId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets stock allocations for a specific sales channel
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetBySalesChannelAsync(DbObjectId salesChannelId)
    {
        try
        {
            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => a.SalesChannelId == salesChannelId)
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get stock allocations for sales channel {salesChannelId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets stock allocations for a specific product
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetByProductAsync(DbObjectId productId)
    {
        try
        {
            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => a.ProductId == productId)
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get stock allocations for product {productId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets stock allocations for a specific product variant
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetByProductVariantAsync(DbObjectId productVariantId)
    {
        try
        {
            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => a.ProductVariantId == productVariantId)
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get stock allocations for product variant {productVariantId}: {ex.Message}", ex);
        }
    }

    #endregion

    #region Business Logic Operations

    /// <summary>
    /// Gets allocations that need restocking (low stock or out of stock)
    /// </summary>
    public async Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // The merchant filter is written inside the query, so a null merchantId matches every
            // merchant.
            var allocations = await DbCentre.SalesChannelStockAllocations
                .Where(a => 
                    a.StockStatus == SalesChannelStockStatus.OutOfStock ||
                    a.StockStatus == SalesChannelStockStatus.AllocationExhausted ||
                    a.StockStatus == SalesChannelStockStatus.CriticalLow)
                .Where(a => merchantId == null || a.MerchantId == merchantId)
                .OrderBy(a => a.CurrentAllocatedQuantity) // Show most critical first
                .ThenByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            // The resulting order puts the smallest CurrentAllocatedQuantity first, and rows with
            // equal quantities go newest first.
            var collection = new SalesChannelStockAllocationCollection();
            if (allocations != null && allocations.Any())
            {
                collection.AddRange(allocations);
            }
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get restock required allocations: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets allocations grouped by sales channel for a merchant
    /// </summary>
    public async Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // With a null merchantId, every merchant's allocations are loaded and grouped
            // together.
            var query = DbCentre.SalesChannelStockAllocations.AsQueryable();

            if (merchantId != null)
                query = query.Where(a => a.MerchantId == merchantId);

            var allocations = await query
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();

            // The group key is the channel name, or the channel id as text when the name is null.
            // Two channels with the same name therefore share one list, and within each list the
            // newest-first order from the query is kept.
            return (allocations ?? new List<SalesChannelStockAllocation>())
                .GroupBy(a => a.SalesChannelName ?? a.SalesChannelId.ToString())
                .ToDictionary(g => g.Key, g => g.ToList());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocations grouped by channel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets allocation performance metrics for optimization analysis
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetAllocationPerformanceMetricsAsync(
        DbObjectId? merchantId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            // Only the merchant filter reaches the query, and all matching rows are loaded into
            // memory before the figures below are computed.
            var query = DbCentre.SalesChannelStockAllocations.AsQueryable();

            if (merchantId != null)
                query = query.Where(a => a.MerchantId == merchantId);

            var allocations = await query.ToListAsync();

            // When there are no rows, the result is an empty dictionary rather than one with zero
            // values, so callers must not assume the keys exist.
            if (allocations == null || !allocations.Any())
            {
                return new Dictionary<string, decimal>();
            }

            // Casting the total to decimal makes each rate below use decimal division. For
            // example, 2 out-of-stock rows out of 8 give 2 / 8 * 100 = 25, not 0.
            var totalAllocations = (decimal)allocations.Count;
            // Counts rows whose NeedsRestocking is false, and this count becomes the
            // OptimizationRate numerator.
            var optimizedAllocations = allocations.Count(a => a.NeedsRestocking == false);
            var outOfStockAllocations = allocations.Count(a => a.StockStatus == SalesChannelStockStatus.OutOfStock);
            var lowStockAllocations = allocations.Count(a => a.StockStatus == SalesChannelStockStatus.LowStock);

            // AverageAllocationUtilization skips rows whose AllocationQuantity is 0 or less, which
            // avoids dividing by zero. A row allocated 100 with 25 still current contributes (100
            // - 25) / 100 * 100 = 75, and with no qualifying rows the value is 0.
            return new Dictionary<string, decimal>
            {
                ["TotalAllocations"] = totalAllocations,
                ["OptimizedAllocations"] = optimizedAllocations,
                ["OptimizationRate"] = totalAllocations > 0 ? (optimizedAllocations / totalAllocations) * 100 : 0,
                ["OutOfStockAllocations"] = outOfStockAllocations,
                ["OutOfStockRate"] = totalAllocations > 0 ? (outOfStockAllocations / totalAllocations) * 100 : 0,
                ["LowStockAllocations"] = lowStockAllocations,
                ["LowStockRate"] = totalAllocations > 0 ? (lowStockAllocations / totalAllocations) * 100 : 0,
                ["AverageAllocationUtilization"] = allocations.Where(a => a.AllocationQuantity > 0).Any() 
                    ? allocations.Where(a => a.AllocationQuantity > 0)
                        .Average(a => (a.AllocationQuantity - a.CurrentAllocatedQuantity) / a.AllocationQuantity * 100)
                    : 0
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocation performance metrics: {ex.Message}", ex);
        }
    }

    #endregion

    #region Bulk Operations

    /// <summary>
    /// Updates multiple allocations in a batch operation
    /// </summary>
    public async Task<bool> UpdateMultipleAllocationsAsync(List<SalesChannelStockAllocation> allocations)
    {
        try
        {
            // An empty list returns true straight away without touching the database.
            if (allocations?.Any() == false)
                return true;

            // Each allocation is saved separately, in list order. An exception ends the loop, so
            // the allocations written before it keep their changes and the rest are not saved.
            foreach (var allocation in allocations)
            {
                // The timestamp is set directly because this loop calls ReplaceAsync itself
                // instead of going through UpdateAsync.
                allocation.UpdatedOnUtc = DateTime.UtcNow;
                await DbCentre.SalesChannelStockAllocations.ReplaceAsync(allocation, true);
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update multiple allocations: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk updates allocation quantities
    /// </summary>
    public async Task<bool> BulkUpdateAllocationQuantitiesAsync(
        List<DbObjectId> allocationIds,
        List<decimal> newQuantities)
    {
        try
        {
            // If either list is empty, the method returns true without changes, even when the
            // other list still has entries.
            if (allocationIds?.Any() == false || newQuantities?.Any() == false)
                return true;

            // The two lists are paired by position: the quantity at index i applies to the id at
            // index i.
            if (allocationIds.Count != newQuantities.Count)
                throw new ArgumentException("Allocation IDs and quantities lists must have the same count");

            for (int i = 0; i < allocationIds.Count; i++)
            {
                // When the lookup returns null for an id, that entry is skipped without error and
                // the loop moves on.
                var allocation = await GetByIdAsync(allocationIds[i]);
                if (allocation != null)
                {
                    allocation.AllocationQuantity = newQuantities[i];
                    allocation.UpdatedOnUtc = DateTime.UtcNow;
                    // UpdateAsync stamps the time again and wraps its own errors. A failure here
                    // therefore carries both messages, as in "Failed to bulk update allocation
                    // quantities: Failed to update stock allocation: ...".
                    await UpdateAsync(allocation);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update allocation quantities: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk processes restocking for multiple allocations
    /// </summary>
    public async Task<bool> BulkProcessRestockingAsync(List<DbObjectId> allocationIds)
    {
        try
        {
            // An empty list returns true without any lookups.
            if (allocationIds?.Any() == false)
                return true;

            foreach (var allocationId in allocationIds)
            {
                var allocation = await GetByIdAsync(allocationId);
                // Missing records and records with auto restock turned off are skipped without
                // error.
                if (allocation != null && allocation.AutoRestockEnabled)
                {
                    // Auto-restock if quantity is below threshold
                    if (allocation.CurrentAllocatedQuantity <= allocation.AutoRestockThreshold)
                    {
                        // Both quantities are set to AutoRestockQuantity rather than increased by
                        // it. For example, with threshold 10, current 8 and restock quantity 50,
                        // both become 50. With current 12, the record is left untouched.
                        var restockQuantity = allocation.AutoRestockQuantity;
                        allocation.AllocationQuantity = restockQuantity;
                        allocation.CurrentAllocatedQuantity = restockQuantity;
                        // LastRestockUtc is recorded only on this path, when a restock is actually
                        // applied.
                        allocation.LastRestockUtc = DateTime.UtcNow;
                        allocation.UpdatedOnUtc = DateTime.UtcNow;
                        
                        await UpdateAsync(allocation);
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk process restocking: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Applies optimization recommendations automatically
    /// </summary>
    public async Task<bool> ApplyOptimizationRecommendationsAsync(List<AllocationOptimizationRecommendation> recommendations)
    {
        try
        {
            // An empty list returns true without any lookups.
            if (recommendations?.Any() == false)
                return true;

            foreach (var recommendation in recommendations)
            {
                // The threshold is inclusive: a score of 0.8 is applied and 0.79 is skipped.
                // Skipped recommendations are not reported, and the method still returns true.
                if (recommendation.ConfidenceScore >= 0.8m) // Only apply high-confidence recommendations
                {
                    var allocation = await GetByIdAsync(recommendation.AllocationId);
                    if (allocation != null)
                    {
                        // Only AllocationQuantity changes; CurrentAllocatedQuantity and every
                        // other field are written back as they were loaded.
                        allocation.AllocationQuantity = recommendation.RecommendedQuantity;
                        allocation.UpdatedOnUtc = DateTime.UtcNow;
                        await UpdateAsync(allocation);
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to apply optimization recommendations: {ex.Message}", ex);
        }
    }

    #endregion
}
