/*
 * Storage contract for inventory items, found by product id or warehouse, with CRUD and a paged
 * listing. CountAsync takes the same search, warehouse and status filters as the listing. Stock
 * changes go through adjust, reserve and release calls, each taking a product id, a quantity, and
 * either a reason or a reservation id.
 */
using TorroZo.Biz.Inventory;

namespace TorroZo.Data.Platform;

public interface IInventoryRepository
{
    Task<InventoryItem> GetByProductIdAsync(string productId);
    Task<List<InventoryItem>> GetByWarehouseAsync(string warehouseId);
    Task<List<InventoryItem>> ListAsync(int page = 1, int pageSize = 20, string search = null, string warehouseId = null, string status = null);
    Task<int> CountAsync(string search = null, string warehouseId = null, string status = null);
    Task<InventoryItem> InsertAsync(InventoryItem item);
    Task<bool> UpdateAsync(InventoryItem item);
    Task<bool> DeleteAsync(string id);
    Task AdjustStockAsync(string productId, int quantityChange, string reason);
    Task<bool> ReserveStockAsync(string productId, int quantity, string reservationId);
    Task<bool> ReleaseStockAsync(string productId, int quantity, string reservationId);
}
