/*
 * Declares the data-access contract for allocating product stock to sales channels. It covers
 * single-record create, update, delete and lookup by id, a filtered and paged query, lookups by
 * merchant, channel, product and variant, stock-management queries, aggregate quantities and
 * statistics, bulk changes and optimization. Every member is asynchronous, and the multi-record
 * lookups mostly return a SalesChannelStockAllocationCollection. The interface holds no state and
 * sets no call order; handling of missing records and empty lists rests with the implementation.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public interface ISalesChannelStockAllocationRepository
{
    // Basic CRUD operations
    Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation);
    Task<SalesChannelStockAllocation> UpdateAsync(SalesChannelStockAllocation allocation);
    /// <summary>
    /// Returns bool rather than the deleted record, so an implementation can report an unknown id
    /// as false.
    /// </summary>
    Task<bool> DeleteAsync(DbObjectId allocationId);
    /// <summary>
    /// The nullable return type permits null for an id with no record, so callers should check
    /// before use.
    /// </summary>
    Task<SalesChannelStockAllocation?> GetByIdAsync(DbObjectId allocationId);
    /// <summary>
    /// Takes no filter or paging arguments; the paged form is GetAllocationsAsync, whose page
    /// defaults to 1 and pageSize to 50.
    /// </summary>
    Task<SalesChannelStockAllocationCollection> GetAllAsync();

    // Advanced querying
    Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(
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
        string? sortBy = null,
        string? sortDirection = null);

    /// <summary>
    /// Each of these lookups requires its id, unlike GetAllocationsAsync, where every filter is
    /// optional.
    /// </summary>
    Task<SalesChannelStockAllocationCollection> GetByMerchantAsync(DbObjectId merchantId);
    Task<SalesChannelStockAllocationCollection> GetBySalesChannelAsync(DbObjectId salesChannelId);
    Task<SalesChannelStockAllocationCollection> GetByProductAsync(DbObjectId productId);
    Task<SalesChannelStockAllocationCollection> GetByProductVariantAsync(DbObjectId productVariantId);

    // Stock management
    Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId = null);
    /// <summary>
    /// merchantId is optional and defaults to null across the stock-management and analytics
    /// methods.
    /// </summary>
    Task<SalesChannelStockAllocationCollection> GetLowStockAllocationsAsync(DbObjectId? merchantId = null);
    /// <summary>
    /// Groups are keyed by string rather than by DbObjectId, so callers look them up by that string
    /// key.
    /// </summary>
    Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId = null);
    Task<SalesChannelStockAllocationCollection> GetByFulfillmentTypeAsync(SalesChannelFulfillmentType fulfillmentType, DbObjectId? merchantId = null);
    Task<SalesChannelStockAllocationCollection> GetByAllocationStrategyAsync(StockAllocationStrategy strategy, DbObjectId? merchantId = null);

    // Analytics and reporting
    Task<decimal> GetTotalAllocatedQuantityAsync(DbObjectId productId, DbObjectId? merchantId = null);
    /// <summary>
    /// Quantities are decimal, so fractional units can be expressed; productId is required while
    /// merchantId is optional.
    /// </summary>
    Task<decimal> GetTotalAvailableQuantityAsync(DbObjectId productId, DbObjectId? merchantId = null);
    Task<AllocationStatistics> GetAllocationStatisticsAsync(DbObjectId merchantId);
    /// <summary>
    /// Metrics come back as a name-to-value dictionary; either date bound may be left null.
    /// </summary>
    Task<Dictionary<string, decimal>> GetAllocationPerformanceMetricsAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null);

    // Bulk operations
    Task<bool> UpdateMultipleAllocationsAsync(List<SalesChannelStockAllocation> allocations);
    /// <summary>
    /// The ids and quantities travel as two separate lists, and the signature does not enforce that
    /// their counts match.
    /// </summary>
    Task<bool> BulkUpdateAllocationQuantitiesAsync(List<DbObjectId> allocationIds, List<decimal> newQuantities);
    /// <summary>
    /// A single bool covers the whole batch, so the return value cannot show which ids succeeded.
    /// </summary>
    Task<bool> BulkProcessRestockingAsync(List<DbObjectId> allocationIds);

    // Optimization
    Task<SalesChannelStockAllocationCollection> GetOptimizationCandidatesAsync(DbObjectId? merchantId = null, StockAllocationStrategy? strategy = null);
    Task<bool> ApplyOptimizationRecommendationsAsync(List<AllocationOptimizationRecommendation> recommendations);
}
