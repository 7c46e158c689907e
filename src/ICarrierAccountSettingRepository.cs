/*
 * Declares per-tenant lookup, listing, upsert and removal of carrier account settings, with single
 * entries addressed by tenant id plus carrier code; upsert returns the stored setting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform
{
    /// <summary>
    /// Repository for per-tenant carrier account settings.
    /// </summary>
    public interface ICarrierAccountSettingRepository
    {
        Task<CarrierAccountSetting?> GetAsync(string tenantId, string carrierCode);
        Task<List<CarrierAccountSetting>> ListAsync(string tenantId);
        Task<CarrierAccountSetting> UpsertAsync(CarrierAccountSetting setting);
        Task<bool> DeleteAsync(string tenantId, string carrierCode);
    }
}
