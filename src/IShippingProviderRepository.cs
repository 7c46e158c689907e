/*
 * Declares asynchronous shipping provider storage with create, update and delete by id, and
 * listings filtered by active flag and country.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface IShippingProviderRepository
{
    Task<ShippingProvider?> GetByIdAsync(string id);
    Task<List<ShippingProvider>> ListAsync(int page = 1, int pageSize = 20, bool? isActive = null, string? country = null);
    Task<ShippingProvider> CreateAsync(ShippingProvider provider);
    Task<bool> UpdateAsync(ShippingProvider provider);
    Task<bool> DeleteAsync(string id);
    /// <summary>
    /// Unpaged lookup by country, unlike ListAsync.
    /// </summary>
    Task<List<ShippingProvider>> GetByCountryAsync(string countryCode);
}
