namespace TorroZo;

/// <summary>
/// A merchant's state as the merchant repository of TorroZo.Biz.Merchants filters on it. Its values
/// are numbered as EntityStatus's, since both merchant classes read the same stored merchants.
/// </summary>
public enum MerchantStatus
{
    Created,
    Pending,
    Active,
    Inactive,
    Deleted
}
