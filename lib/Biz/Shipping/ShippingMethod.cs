namespace TorroZo.Biz.Shipping;

/// <summary>A merchant's way of shipping, offered by name.</summary>
public class ShippingMethod
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string Name { get; set; } = "";
}
