namespace TorroZo.Biz.Shipping;

/// <summary>A carrier's adjustment recorded against one shipment.</summary>
public class CarrierAdjustment
{
    public DbObjectId Id { get; set; }

    public DbObjectId ShipmentId { get; set; }
}
