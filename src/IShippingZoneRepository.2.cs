using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

/// <summary>
/// Shipping zones, listed either by active state or all together.
/// </summary>
public interface IShippingZoneRepository
{
    Task<ShippingZone> GetByIdAsync(string id);
    /// <summary>
    /// A null isActive lists both active and inactive zones.
    /// </summary>
    Task<List<ShippingZone>> ListAsync(bool? isActive = null);
    Task<ShippingZone> CreateAsync(ShippingZone zone);
    Task<bool> UpdateAsync(ShippingZone zone);
    Task<bool> DeleteAsync(string id);
}
