/*
 * Declares carrier config reads by id, by carrier code for platform entries, or by tenant and
 * config id, plus listing with an optional active filter and basic writes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform
{
    public interface ICarrierConfigRepository
    {
        Task<CarrierConfig?> GetByIdAsync(string id);

        Task<CarrierConfig?> GetPlatformAsync(string carrierCode);

        Task<CarrierConfig?> GetByoAsync(string tenantId, string configId);

        Task<List<CarrierConfig>> ListAsync(bool? isActive = null);

        Task<CarrierConfig> CreateAsync(CarrierConfig config);

        Task<bool> UpdateAsync(CarrierConfig config);

        Task<bool> DeleteAsync(string id);
    }
}
