/*
 * Declares create, read, update and delete access to shipping methods; listing takes an optional
 * active flag, and update and delete return bool.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

public interface IShippingMethodRepository
{
    Task<ShippingMethod> GetByIdAsync(string id);
    Task<List<ShippingMethod>> ListAsync(bool? isActive = null);
    Task<ShippingMethod> CreateAsync(ShippingMethod method);
    Task<bool> UpdateAsync(ShippingMethod method);
    Task<bool> DeleteAsync(string id);
}
