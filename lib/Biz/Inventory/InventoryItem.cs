using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Inventory;

/// <summary>
/// The stock of one product in a warehouse: Quantity on hand, of which ReservedQuantity is held
/// for orders. Low stock is at or below the reorder level.
/// </summary>
[DbCollection("inventory")]
public class InventoryItem
{
    public DbObjectId Id { get; set; }

    public DbObjectId ProductId { get; set; }

    public string? ProductName { get; set; }

    public DbObjectId? WarehouseId { get; set; }

    public int Quantity { get; set; }

    public int ReservedQuantity { get; set; }

    public int ReorderLevel { get; set; }

    public string? Region { get; set; }

    public int AvailableQuantity => Quantity - ReservedQuantity;

    public bool IsOutOfStock => AvailableQuantity <= 0;

    public bool IsLowStock => !IsOutOfStock && AvailableQuantity <= ReorderLevel;
}
