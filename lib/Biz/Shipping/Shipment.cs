/*
 * A tenant's shipment of one order through a carrier named by its code, with a tracking number, a
 * status from Pending to Delivered or to Exception or Cancelled, and creation and update times.
 */
namespace TorroZo.Biz.Shipping;

/// <summary>A tenant's shipment of an order through one carrier.</summary>
public class Shipment
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public DbObjectId OrderId { get; set; }

    public string CarrierCode { get; set; } = "";

    public string? TrackingNumber { get; set; }

    public ShipmentStatus ShipmentStatus { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}

public enum ShipmentStatus
{
    Pending,
    LabelCreated,
    InTransit,
    Delivered,
    Exception,
    Cancelled
}
