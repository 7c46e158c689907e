/*
 * A shipping zone owned by one tenant, which can be switched off.
 */
namespace TorroZo.Biz.Shipping;

/// <summary>A tenant's shipping zone.</summary>
public class ShippingZone
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public bool IsActive { get; set; }
}
