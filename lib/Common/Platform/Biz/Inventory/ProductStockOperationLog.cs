namespace TorroZo.Common.Platform.Biz.Inventory;

/// <summary>One change made to a product stock: its kind, the units and the sales order behind it.</summary>
public class ProductStockOperationLog
{
    public DbObjectId Id { get; set; }

    public DbObjectId ProductStockId { get; set; }

    public DbObjectId? SalesOrderId { get; set; }

    public StockOperationType OperationType { get; set; }

    public int Quantity { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public enum StockOperationType
{
    StockIn,
    StockOut,
    Reserve,
    Release,
    Adjustment
}
