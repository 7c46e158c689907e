/*
 * Read-only lookups over the stored sales channel stock allocations. Each method builds a query on
 * DbCentre.SalesChannelStockAllocations, adds a merchant filter only when a non-empty merchant id
 * is supplied, and then fetches by id, lists sorted results, or groups results by channel. Any
 * failure while querying is rethrown as an InvalidOperationException whose message includes the
 * original message and whose InnerException is the original exception.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
{
    public async Task<SalesChannelStockAllocation?> GetByIdAsync(DbObjectId allocationId)
    {
        // A null or empty id returns null without touching the database.
        if (allocationId.IsNullOrEmpty())
            return null;

        try
        {
            return await DbCentre.SalesChannelStockAllocations
                .Where(a => a.Id == allocationId)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get stock allocation by ID: {ex.Message}", ex);
        }
    }

    public async Task<SalesChannelStockAllocationCollection> GetByFulfillmentTypeAsync(
        SalesChannelFulfillmentType fulfillmentType, DbObjectId? merchantId = null)
    {
        try
        {
            // Matches on the enum's underlying integer value.
            var query = DbCentre.SalesChannelStockAllocations
                .Where(a => (int)a.FulfillmentType == (int)fulfillmentType);

            // A supplied but empty merchant id is treated like no id, so results span all
            // merchants.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            // Largest allocations come first; for example, quantities 20 and 50 are returned as
            // 50, then 20.
            var list = await query
                .OrderByDescending(a => a.CurrentAllocatedQuantity)
                .ToListAsync();

            var collection = new SalesChannelStockAllocationCollection();
            // No matches yield an empty collection, never null.
            if (list != null && list.Any())
                collection.AddRange(list);
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocations by fulfillment type: {ex.Message}", ex);
        }
    }

    public async Task<SalesChannelStockAllocationCollection> GetByAllocationStrategyAsync(
        StockAllocationStrategy strategy, DbObjectId? merchantId = null)
    {
        try
        {
            var query = DbCentre.SalesChannelStockAllocations
                .Where(a => (int)a.AllocationStrategy == (int)strategy);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            // Sorted by percentage, highest first.
            var list = await query
                .OrderByDescending(a => a.AllocationPercentage)
                .ToListAsync();

            var collection = new SalesChannelStockAllocationCollection();
            if (list != null && list.Any())
                collection.AddRange(list);
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocations by allocation strategy: {ex.Message}", ex);
        }
    }

    public async Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetGroupedByChannelAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // Starts from an always-true filter so that the optional merchant filter can be
            // chained onto the same query.
            var query = DbCentre.SalesChannelStockAllocations.Where(_ => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            var list = await query.ToListAsync();

            // Allocations without a channel name are keyed by their channel id's text. Two
            // allocations that share a null name and the same channel id therefore fall into one
            // group.
            return list?
                .GroupBy(a => a.SalesChannelName ?? a.SalesChannelId.ToString())
                .ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<string, List<SalesChannelStockAllocation>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get allocations grouped by channel: {ex.Message}", ex);
        }
    }
}
