using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Infrastructure;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.OmniChannel;

/// <summary>
/// Repository implementation for sales channel stock allocation data access
/// </summary>
public class SalesChannelStockAllocationRepository(
    PlatformDb dbCentre,
    IAppConfig appConfig
    ) : PlatformDbRepository<PlatformDb>(
    dbCentre,
    appConfig), ISalesChannelStockAllocationRepository
{
    /// <summary>
    /// Gets a stock allocation by ID
    /// </summary>
    public async Task<SalesChannelStockAllocation> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch(Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching stock allocation by id: {Id}", id);
            // Errors are logged and null is returned instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Lists stock allocations with optional filtering
    /// </summary>
    public async Task<List<SalesChannelStockAllocation>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string channelId = null,
        string sku = null)
    {
        try
        {
            var allocations = await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .FindAsync(e => true);
            
            var result = allocations.ToList();
            
            // Filters run in memory after every allocation is loaded; the channel filter is an
            // exact match on SalesChannelName, as in reserving and releasing.
            if (!string.IsNullOrWhiteSpace(channelId))
            {
                result = result.Where(e =>
                    e.SalesChannelName == channelId).ToList();
            }
            
            if (!string.IsNullOrWhiteSpace(sku))
            {
                // The SKU filter needs an exact, case-sensitive match.
                result = result.Where(e => e.ProductSku == sku).ToList();
            }
            
            // Page numbers start at 1: page 3 with a page size of 20 skips 40 items and returns
            // items 41 to 60.
            var skip = (page - 1) * pageSize;
            return result.Skip(skip).Take(pageSize).ToList();
        }
        catch(Exception ex)
        {
            AppConfig.LogError(ex, "Error listing stock allocations: page={Page}, channelId={ChannelId}, sku={Sku}",
                page, channelId, sku);
            // On failure an empty list is returned, which looks the same as having no results.
            return new List<SalesChannelStockAllocation>();
        }
    }

    /// <summary>
    /// Creates a new stock allocation
    /// </summary>
    public async Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation)
    {
        try
        {
            await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .InsertOneAsync(allocation);
            
            // The same instance passed in is returned after the insert.
            return allocation;
        }
        catch(Exception ex)
        {
            AppConfig.LogError(ex, "Error creating stock allocation for sku: {Sku}", allocation.ProductSku);
            // Null signals that the insert failed; the error is logged first.
            return null;
        }
    }

    /// <summary>
    /// Updates an existing stock allocation
    /// </summary>
    public async Task<bool> UpdateAsync(SalesChannelStockAllocation allocation)
    {
        try
        {
            return await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .ReplaceOneAsync(e => e.Id == allocation.Id, allocation);
        }
        catch(Exception ex)
        {
            AppConfig.LogError(ex, "Error updating stock allocation: {Id}", allocation.Id);
            // A failed update is logged and reported as false.
            return false;
        }
    }

    /// <summary>
    /// Deletes a stock allocation
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // True is returned whenever the delete call completes, whether or not a document
            // matched; false only follows an exception.
            return true;
        }
        catch(Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting stock allocation: {Id}", id);
            return false;
        }
    }

    /// <summary>
    /// Gets the quantity allocated to a channel for a product
    /// </summary>
    public async Task<int> GetAllocatedQuantityAsync(string channelId, string sku)
    {
        try
        {
            var allocation = (await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .FindAsync(
                    e => e.SalesChannelName == channelId && e.ProductSku == sku)).FirstOrDefault();
            // Both a missing allocation and a failed query yield 0, so callers cannot tell "none
            // allocated" from an error.
            return allocation?.AllocatedQuantity ?? 0;
        }
        catch
        {
            // Exceptions here are swallowed without logging.
            return 0;
        }
    }

    /// <summary>
    /// Reserves stock for a channel
    /// </summary>
    public async Task<bool> ReserveStockAsync(string channelId, string sku, int quantity)
    {
        try
        {
            var entity = await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .FindOneAsync(
                    e => e.SalesChannelName == channelId && e.ProductSku == sku);
            
            // A reservation succeeds only when a record matches both channel and SKU and its
            // available quantity covers the request; otherwise false is returned and nothing is
            // written.
            if(entity == null || entity.AvailableQuantity < quantity)
                return false;
            
            // The count is raised on the server ($inc) only while the allocation still holds what
            // was read and has room for the request, so a concurrent change makes it match nothing
            // and false is returned instead of overwriting that change.
            var result = await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .UpdateOneAsync(
                    e => e.Id == entity.Id && e.AllocatedQuantity == entity.AllocatedQuantity
                        && e.ReservedQuantity <= entity.AllocatedQuantity - quantity,
                    Builders<SalesChannelStockAllocation>.Update.Inc(e => e.ReservedQuantity, quantity));
            return result.IsAcknowledged && result.MatchedCount > 0;
        }
        catch
        {
            // Any failure during lookup or write is reported only as false, without logging.
            return false;
        }
    }

    /// <summary>
    /// Releases reserved stock
    /// </summary>
    public async Task<bool> ReleaseStockAsync(string channelId, string sku, int quantity)
    {
        try
        {
            var entity = await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .FindOneAsync(
                    e => e.SalesChannelName == channelId && e.ProductSku == sku);
            
            // Releasing can never drive the reserved quantity below zero: with 5 reserved, a
            // request to release 7 returns false and leaves the record unchanged.
            if(entity == null || entity.ReservedQuantity < quantity)
                return false;
            
            // As with reserving, the count is lowered on the server, and only while enough is still
            // reserved there.
            var result = await DbCentre
                .GetMongoDbCollection<SalesChannelStockAllocation>("stock_allocations")
                .UpdateOneAsync(
                    e => e.Id == entity.Id && e.ReservedQuantity >= quantity,
                    Builders<SalesChannelStockAllocation>.Update.Inc(e => e.ReservedQuantity, -quantity));
            return result.IsAcknowledged && result.MatchedCount > 0;
        }
        catch
        {
            return false;
        }
    }
}
