/*
 * Declares zone lookup by id, listing with an optional active filter, creation that returns the
 * stored zone, and update and delete that report success as a boolean.
 */
using System.Threading.Tasks;
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform
{
    /// <summary>
    /// Pure persistence boundary for <see cref="ShippingZone"/>: CRUD only.
    /// </summary>
    public partial interface IShippingZoneRepository
    {
        Task<ShippingZone?> GetByIdAsync(string id);

        Task<System.Collections.Generic.List<ShippingZone>> ListAsync(bool? isActive = null);

        Task<ShippingZone> CreateAsync(ShippingZone zone);

        Task<bool> UpdateAsync(ShippingZone zone);

        Task<bool> DeleteAsync(string id);
    }
}
