namespace TorroZo;

/// <summary>Where an order stands, for the orders and the sales orders alike.</summary>
public enum OrderStatus
{
    Pending,
    Processing,
    Shipped,
    Delivered,
    Cancelled,
    Refunded
}
