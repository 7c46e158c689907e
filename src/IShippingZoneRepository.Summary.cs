using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

/// <summary>
/// Shipping zones, listed either by active state or all together.
/// </summary>
public partial interface IShippingZoneRepository
{
}
