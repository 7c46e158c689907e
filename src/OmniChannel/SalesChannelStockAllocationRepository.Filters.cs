using System.Text.Json;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// MongoDB repository for SalesChannelStockAllocation documents providing stock allocation operations.
/// </summary>
public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
{
    #region Get Operations

    /// <summary>
    /// Gets stock allocations with filters and pagination.
    /// </summary>
    /// <param name="merchantId">Merchant ID filter</param>
    /// <param name="salesChannelId">Sales channel ID filter</param>
    /// <param name="productId">Product ID filter</param>
    /// <param name="allocationType">Allocation type filter</param>
    /// <param name="fulfillmentType">Fulfillment type filter</param>
    /// <param name="stockStatus">Stock status filter</param>
    /// <param name="lowStockOnly">Return only low stock allocations</param>
    /// <param name="alertsOnly">Return allocations with alerts</param>
    /// <param name="restockRequiredOnly">Return allocations needing restock</param>
    /// <param name="sortBy">Sort field</param>
    /// <param name="sortDirection">Sort direction</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>Filtered allocations result</returns>
    /// <example>
    /// <code>
    /// var repository = new SalesChannelStockAllocationRepository();
    /// var result = await repository.GetWithFiltersAsync(
    ///     lowStockOnly: true,
    ///     sortBy: "quantity",
    ///     sortDirection: "asc",
    ///     page: 1,
    ///     pageSize: 20);
    ///
    /// if (result != null)
    /// {
    ///     Console.WriteLine($"Found {result.Count} low stock allocations");
    /// }
    /// </code>
    /// </example>
    public async Task<SalesChannelStockAllocationCollection> GetWithFiltersAsync(
        DbObjectId? merchantId = null,
        DbObjectId? salesChannelId = null,
        DbObjectId? productId = null,
        SalesChannelStockAllocationType? allocationType = null,
        SalesChannelFulfillmentType? fulfillmentType = null,
        SalesChannelStockStatus? stockStatus = null,
        bool? lowStockOnly = null,
        bool? alertsOnly = null,
        bool? restockRequiredOnly = null,
        string? sortBy = null,
        string? sortDirection = null,
        int page = 1,
        int pageSize = 20)
    {
        try
        {
            // This always-true filter gives the query a starting point that every optional filter
            // below can extend.
            var query = DbCentre.SalesChannelStockAllocations
                .Where(_ => true); // Initialize query

            // Apply filters
            if (merchantId != null && !merchantId.Value.IsNullOrEmpty())
            {
                // An id that is present but empty is ignored rather than matched, so it behaves
                // like no filter.
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            if (salesChannelId != null && !salesChannelId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.SalesChannelId == salesChannelId.Value);
            }

            if (productId != null && !productId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.ProductId == productId.Value);
            }

            if (allocationType.HasValue)
            {
                // Enums are compared as ints so the filter works against the stored numeric value.
                query = query.Where(a => (int)a.AllocationType == (int)allocationType.Value);
            }

            if (fulfillmentType.HasValue)
            {
                query = query.Where(a => (int)a.FulfillmentType == (int)fulfillmentType.Value);
            }

            if (stockStatus.HasValue)
            {
                query = query.Where(a => (int)a.StockStatus == (int)stockStatus.Value);
            }

            // The bool flags narrow the results only when true. False and null both leave them
            // unfiltered.
            if (lowStockOnly == true)
            {
                // The threshold is inclusive, so an allocation sitting exactly at its minimum
                // counts as low stock.
                query = query.Where(a => a.CurrentAllocatedQuantity <= a.MinimumStockThreshold);
            }

            if (alertsOnly == true)
            {
                // Alerts are listed only when alerting is on and at least one alert is present, so
                // stored alerts on a disabled allocation are left out.
                query = query.Where(a => a.AlertsEnabled == true && a.Alerts.Any());
            }

            if (restockRequiredOnly == true)
            {
                // The restock filter needs auto-restock switched on as well as the quantity at or
                // below its own restock threshold, which is separate from the low-stock threshold.
                query = query.Where(a => a.AutoRestockEnabled == true &&
                                        a.CurrentAllocatedQuantity <= a.AutoRestockThreshold);
            }

            // Apply sorting
            var isDescending = sortDirection?.ToLower() == "desc";
            // Sort keys are matched case-insensitively. An unknown or null sortBy falls back to
            // newest first by CreatedOnUtc, ignoring sortDirection. Any direction other than
            // "desc" sorts ascending.
            query = sortBy?.ToLower() switch
            {
                "quantity" => isDescending
                    ? query.OrderByDescending(a => a.CurrentAllocatedQuantity)
                    : query.OrderBy(a => a.CurrentAllocatedQuantity),
                "allocated" => isDescending
                    ? query.OrderByDescending(a => a.AllocationQuantity)
                    : query.OrderBy(a => a.AllocationQuantity),
                "createdon" => isDescending
                    ? query.OrderByDescending(a => a.CreatedOnUtc)
                    : query.OrderBy(a => a.CreatedOnUtc),
                "priority" => isDescending
                    ? query.OrderByDescending(a => a.AllocationPercentage)
                    : query.OrderBy(a => a.AllocationPercentage),
                _ => query.OrderByDescending(a => a.CreatedOnUtc)
            };

            // Apply pagination
            var skip = Math.Max(0, (page - 1) * pageSize);
            // Paging runs after sorting, so each page is a stable slice of the sorted order.
            // Example: page 3, pageSize 20 skips 40 and takes the next 20. A page of 0 or below
            // clamps skip to 0 and returns the first page.
            var results = await query.Skip(skip).Take(pageSize).ToListAsync();

            var collection = new SalesChannelStockAllocationCollection();
            // The caller always gets a collection, left empty when nothing matches.
            if (results != null && results.Any())
            {
                collection.AddRange(results);
            }

            return collection;
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as InvalidOperationException with the original kept as the
            // inner exception.
            throw new InvalidOperationException($"Failed to get allocations with filters: {ex.Message}", ex);
        }
    }

    #endregion
}
