using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Inventory;

/// <summary>
/// The stock of one product in a warehouse. Reserved units are held for orders; what is left of
/// Quantity is available.
/// </summary>
[DbCollection("inventory")]
public class InventoryItem
{
    public DbObjectId Id { get; set; }

    public DbObjectId ProductId { get; set; }

    public string? ProductName { get; set; }

    public DbObjectId? WarehouseId { get; set; }

    public string? Region { get; set; }

    public int Quantity { get; set; }

    public int ReservedQuantity { get; set; }

    /// <summary>At or below this many available units (and above none) the item is low on stock.</summary>
    public int LowStockThreshold { get; set; }

    public int AvailableQuantity => Quantity - ReservedQuantity;

    public bool IsOutOfStock => AvailableQuantity <= 0;

    public bool IsLowStock => !IsOutOfStock && AvailableQuantity <= LowStockThreshold;
}
