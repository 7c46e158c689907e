/*
 * A customer's order kept in "orders", with its order number, a status and a Region string.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Orders;

/// <summary>A customer's order.</summary>
[DbCollection("orders")]
public class Order
{
    public DbObjectId Id { get; set; }

    public string? OrderNumber { get; set; }

    public DbObjectId CustomerId { get; set; }

    public OrderStatus Status { get; set; }

    public string? Region { get; set; }
}
