/*
 * Storage contract for MerchantShippingProvider records, with CRUD and a paged listing narrowed by
 * an optional merchant id and a nullable active flag.
 */
using TorroZo.Restme;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface IMerchantShippingProviderRepository
{
    Task<MerchantShippingProvider> GetByIdAsync(string id);
    Task<List<MerchantShippingProvider>> ListAsync(int page = 1, int pageSize = 20, string merchantId = null, bool? isActive = null);
    Task<MerchantShippingProvider> CreateAsync(MerchantShippingProvider msp);
    Task<bool> UpdateAsync(MerchantShippingProvider msp);
    Task<bool> DeleteAsync(string id);
}
