using TorroZo.Biz.Shipping;

namespace TorroZo.Common.Platform.Biz.Shipping;

/// <summary>Lists shipping methods, of one merchant when OwnerMerchantId is set.</summary>
public class ShippingMethodQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }
}

public class ShippingMethodCollection : EntityCollection<ShippingMethod>
{
}
