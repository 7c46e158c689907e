/*
 * Reads sales-channel stock allocations from the shared DbCentre collection without changing them.
 * One method lists allocations that need restocking, and two sum a quantity field per product.
 * Each method optionally narrows by merchant and wraps any failure in an InvalidOperationException
 * whose message carries the inner message.
 */
namespace TorroZo.Data.Platform.OmniChannel;

using global::TorroZo.Data.Platform;
using global::TorroZo.Common.Platform.OmniChannel;
using global::TorroZo.Restme.MongoDb;

public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// Check for auto-restock eligibility - allocations with low stock and auto-restock enabled
    /// </summary>
    /// <param name="merchantId">Optional merchant ID filter</param>
    /// <returns>Collection of allocations requiring restock</returns>
    public async Task<SalesChannelStockAllocationCollection?> GetAutoRestockEligibleAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // An allocation matches on any of three tests. Example: with AutoRestockEnabled false,
            // current 5 and minimum 10, it still matches through the minimum threshold. The
            // auto-restock threshold applies only when auto-restock is enabled.
            var allocations = this.DbCentre.SalesChannelStockAllocations.Where(
                a => (a.AutoRestockEnabled == true &&
                     a.CurrentAllocatedQuantity <= a.AutoRestockThreshold)
                     || a.CurrentAllocatedQuantity <= a.MinimumStockThreshold
                     || (a.StockStatus == SalesChannelStockStatus.LowStock));

            // A null or empty merchant ID adds no filter, so allocations from every merchant are
            // returned.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                allocations = allocations.Where(a => a.MerchantId == merchantId.Value);
            }

            // Highest AllocationPercentage comes first, and ties put the smallest current quantity
            // first.
            var results = await allocations
                .OrderByDescending(a => a.AllocationPercentage)
                .ThenBy(a => a.CurrentAllocatedQuantity)
                .ToListAsync();

            var collection = new SalesChannelStockAllocationCollection();
            // With no matches, the result is an empty collection rather than null.
            if (results != null && results.Any())
            {
                collection.AddRange(results);
            }
            return collection;
        }
        catch (Exception ex)
        {
            // This also catches errors thrown by the query itself, keeping the original exception
            // as the inner exception.
            throw new InvalidOperationException($"Failed to get allocations requiring restock: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get total allocated quantity across all sales channels for a product
    /// </summary>
    /// <param name="productId">Product ID</param>
    /// <param name="merchantId">Optional merchant ID filter</param>
    /// <returns>Total allocated quantity</returns>
    public async Task<decimal> GetTotalAllocatedQuantityAsync(DbObjectId productId, DbObjectId? merchantId = null)
    {
        try
        {
            // An empty product ID returns zero without querying the database.
            if (productId.IsNullOrEmpty()) return decimal.Zero;

            var query = this.DbCentre.SalesChannelStockAllocations.Where(a => a.ProductId == productId);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            var allocations = await query.ToListAsync();

            // Rows are loaded and summed in memory, and no rows gives zero. Example: current
            // quantities 3 and 4.5 give 7.5.
            return allocations?.Sum(a => a.CurrentAllocatedQuantity) ?? decimal.Zero;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total allocated quantity: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get total available quantity across all sales channels for a product
    /// </summary>
    /// <param name="productId">Product ID</param>
    /// <param name="merchantId">Optional merchant ID filter</param>
    /// <returns>Total available quantity</returns>
    public async Task<decimal> GetTotalAvailableQuantityAsync(DbObjectId productId, DbObjectId? merchantId = null)
    {
        try
        {
            if (productId.IsNullOrEmpty()) return decimal.Zero;

            // This uses the same filtering as the allocated total, but a different field is summed
            // below.
            var query = this.DbCentre.SalesChannelStockAllocations.Where(a => a.ProductId == productId);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            var allocations = await query.ToListAsync();

            // The total adds AllocationQuantity, not CurrentAllocatedQuantity.
            return allocations?.Sum(a => a.AllocationQuantity) ?? decimal.Zero;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total available quantity: {ex.Message}", ex);
        }
    }
}
