/*
 * A return record that points at the shipment it returns and the tenant it belongs to, with
 * creation and update times.
 */
namespace TorroZo.Biz.Shipping;

/// <summary>A customer's return of a shipment.</summary>
public class ReturnShipment
{
    public DbObjectId Id { get; set; }

    public DbObjectId OriginalShipmentId { get; set; }

    public string TenantId { get; set; } = "";

    public string? CustomerEmail { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
