/*
 * Stores and queries inventory records in the "inventory" MongoDB collection, reached through
 * DbCentre and AppConfig from the base repository. Each method fetches the collection and runs one
 * driver call. Errors are logged and turned into a fallback result (null, empty list, zero or
 * false) instead of being thrown; AdjustStockAsync rethrows instead. ListAsync and CountAsync load
 * every document and apply identical in-memory filters, so their filter blocks must change
 * together for a page and its total to agree. The stock methods read the record by product id
 * through GetByProductIdAsync, then apply an $inc keyed on that record's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Biz.Inventory;
using TorroZo.Common.Infrastructure;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Biz.Inventory;

/// <summary>
/// Repository implementation for Inventory management
/// </summary>
public class InventoryRepository : PlatformDbRepository<PlatformDb>, IInventoryRepository
{
    /// <summary>
    /// Both arguments go to the base class, which exposes them as the DbCentre and AppConfig used
    /// by every method here.
    /// </summary>
    public InventoryRepository(PlatformDb dbCentre, Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Any exception raised while building the filter or querying is logged and becomes null, the
    /// same result as a missing record, so callers cannot tell the two apart.
    /// </summary>
    public async Task<InventoryItem?> GetByProductIdAsync(string productId)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            return await collection.FindOneAsync(e => e.ProductId == new DbObjectId(productId));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching inventory by product id: {ProductId}", productId);
            return null;
        }
    }

    public async Task<List<InventoryItem>> GetByWarehouseAsync(string warehouseId)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            // The warehouse id is converted once, outside the filter, so the expression compares
            // against a captured value.
            var whId = new DbObjectId(warehouseId);
            var items = await collection.FindAsync(e => e.WarehouseId == whId);
            return items.ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching inventory by warehouse: {WarehouseId}", warehouseId);
            // A failed query returns an empty list, which looks the same as a warehouse with no
            // items.
            return [];
        }
    }

    /// <summary>
    /// Filtering and paging happen after every document is loaded into memory, so cost grows with
    /// the whole collection rather than with pageSize.
    /// </summary>
    public async Task<List<InventoryItem>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? search = null,
        string? warehouseId = null,
        string? status = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");

            // Get all items and filter client-side
            var items = (await collection.FindAsync(e => true)).ToList();

            // ProductName is lowered before the Contains check, but ProductId's string form is
            // not. That half of the search therefore matches only where the id text already equals
            // the lowercased search.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                items = items.Where(e =>
                    (e.ProductName != null && e.ProductName.ToLower().Contains(searchLower)) ||
                    e.ProductId.ToString().Contains(searchLower)
                ).ToList();
            }

            if (!string.IsNullOrWhiteSpace(warehouseId))
            {
                var whId = new DbObjectId(warehouseId);
                items = items.Where(e => e.WarehouseId == whId).ToList();
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                // Only these three status values filter; any other non-blank value leaves the list
                // unfiltered. "active" means not out of stock, so low-stock items are included.
                if (status.Equals("low-stock", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => e.IsLowStock).ToList();
                }
                else if (status.Equals("out-of-stock", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => e.IsOutOfStock).ToList();
                }
                else if (status.Equals("active", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => !e.IsOutOfStock).ToList();
                }
            }

            // Page is 1-based: page 3 with pageSize 20 skips 40 and returns items 41 to 60 of the
            // filtered list. Page 0 or below gives a negative skip, which Skip treats as zero, and
            // pageSize 0 returns nothing.
            var skip = (page - 1) * pageSize;
            return items.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing inventory: page={Page}, search={Search}", page, search);
            return [];
        }
    }

    /// <summary>
    /// Applies the same three filters as ListAsync with no paging, so the result equals the number
    /// of items all pages of ListAsync return together for the same arguments.
    /// </summary>
    public async Task<int> CountAsync(
        string? search = null,
        string? warehouseId = null,
        string? status = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");

            // Get all items and filter client-side
            var items = (await collection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                items = items.Where(e =>
                    (e.ProductName != null && e.ProductName.ToLower().Contains(searchLower)) ||
                    e.ProductId.ToString().Contains(searchLower)
                ).ToList();
            }

            if (!string.IsNullOrWhiteSpace(warehouseId))
            {
                var whId = new DbObjectId(warehouseId);
                items = items.Where(e => e.WarehouseId == whId).ToList();
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                if (status.Equals("low-stock", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => e.IsLowStock).ToList();
                }
                else if (status.Equals("out-of-stock", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => e.IsOutOfStock).ToList();
                }
                else if (status.Equals("active", StringComparison.OrdinalIgnoreCase))
                {
                    items = items.Where(e => !e.IsOutOfStock).ToList();
                }
            }

            return items.Count;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error counting inventory: search={Search}", search);
            // A failed count returns 0, indistinguishable from no matching items.
            return 0;
        }
    }

    /// <summary>
    /// On success the same instance that was passed in is returned. On failure null is returned
    /// despite the non-nullable type, so callers must check for it.
    /// </summary>
    public async Task<InventoryItem> InsertAsync(InventoryItem item)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            await collection.InsertOneAsync(item);
            return item;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error inserting inventory item: {ProductId}", item.ProductId);
            return null!;
        }
    }

    public async Task<bool> UpdateAsync(InventoryItem item)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            // Replaces the whole stored document whose Id matches. True is returned without
            // checking how many documents matched, so an unknown Id also reports success.
            await collection.ReplaceOneAsync(e => e.Id == item.Id, item);
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating inventory item: {Id}", item.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            // As with UpdateAsync, the delete result is not inspected, so a missing id still
            // returns true.
            await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting inventory item: {Id}", id);
            return false;
        }
    }

    /// <summary>
    /// The change is added on the server ($inc), so concurrent adjustments of the same record all
    /// count. quantityChange may be negative and nothing bounds the result, so Quantity can drop
    /// below zero. An unknown product (or a failed lookup, see GetByProductIdAsync) is silently
    /// ignored, and reason is not used. An error on the update is logged and rethrown.
    /// </summary>
    public async Task AdjustStockAsync(string productId, int quantityChange, string? reason = null)
    {
        try
        {
            var item = await GetByProductIdAsync(productId);
            if (item != null)
            {
                var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
                // The filter uses the Id read just above, so a record removed between the read and
                // this update is left alone without any error.
                await collection.UpdateOneAsync(e => e.Id == item.Id, Builders<InventoryItem>.Update.Inc(e => e.Quantity, quantityChange));
            }
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error adjusting stock for product: {ProductId}", productId);
            throw;
        }
    }

    /// <summary>
    /// Succeeds only when AvailableQuantity covers the request; otherwise returns false and writes
    /// nothing. The update matches only while Quantity is as read and the reserved units still
    /// leave room, so a concurrent change that uses up the stock first makes it return false.
    /// reservationId is not used.
    /// </summary>
    public async Task<bool> ReserveStockAsync(string productId, int quantity, string? reservationId = null)
    {
        try
        {
            var item = await GetByProductIdAsync(productId);
            if (item == null || item.AvailableQuantity < quantity)
                return false;

            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            // Example: reserving 3 when Quantity reads 10 requires ReservedQuantity to be at most
            // 7 in the stored record. With 6 reserved it matches and becomes 9; if another
            // reservation raised it to 8 first, nothing matches and false is returned.
            var result = await collection.UpdateOneAsync(
                e => e.Id == item.Id && e.Quantity == item.Quantity && e.ReservedQuantity <= item.Quantity - quantity,
                Builders<InventoryItem>.Update.Inc(e => e.ReservedQuantity, quantity));
            return result.MatchedCount > 0;
        }
        catch (Exception ex)
        {
            // An error also returns false, so callers see it the same way as insufficient stock.
            AppConfig.LogError(ex, "Error reserving stock for product: {ProductId}", productId);
            return false;
        }
    }

    /// <summary>
    /// Fails without writing when the release exceeds ReservedQuantity, so ReservedQuantity never
    /// goes below zero through this method; the check is repeated in the update's filter, so
    /// concurrent releases cannot overshoot either. reservationId is not used.
    /// </summary>
    public async Task<bool> ReleaseStockAsync(string productId, int quantity, string? reservationId = null)
    {
        try
        {
            var item = await GetByProductIdAsync(productId);
            if (item == null || item.ReservedQuantity < quantity)
                return false;

            var collection = DbCentre.GetMongoDbCollection<InventoryItem>("inventory");
            // Example: with 5 reserved, releasing 3 requires at least 3 at update time and leaves
            // 2. If a concurrent release of 3 lands first, only 2 remain, the filter fails and
            // this call returns false.
            var result = await collection.UpdateOneAsync(
                e => e.Id == item.Id && e.ReservedQuantity >= quantity,
                Builders<InventoryItem>.Update.Inc(e => e.ReservedQuantity, -quantity));
            return result.MatchedCount > 0;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error releasing stock for product: {ProductId}", productId);
            return false;
        }
    }
}
