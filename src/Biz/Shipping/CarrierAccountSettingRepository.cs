/*
 * Stores per-tenant carrier account settings in the "carrier_account_settings" MongoDB collection,
 * keyed by tenant id plus a lowercased carrier code. Reads and deletes lowercase the given code so
 * they match what UpsertAsync writes, and UpsertAsync looks up any existing document first, then
 * either inserts a new one or replaces the old one under its stored id.
 */
using TorroZo.Biz.Shipping;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Biz.Shipping;

/// <summary>
/// MongoDB implementation of ICarrierAccountSettingRepository
/// One document per tenant + carrier_code.
/// </summary>
public class CarrierAccountSettingRepository : PlatformDbRepository<PlatformDb>, ICarrierAccountSettingRepository
{
    public CarrierAccountSettingRepository(
        PlatformDb dbCentre, 
        TorroZo.Common.Infrastructure.IAppConfig appConfig) 
        : base(dbCentre, appConfig)
    {
    }

    private IMongoCollection<CarrierAccountSetting> Collection =>
        DbCentre.GetCollection<CarrierAccountSetting>("carrier_account_settings");

    public async Task<CarrierAccountSetting?> GetAsync(string tenantId, string carrierCode)
    {
        // A blank tenant or carrier code returns null without querying.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(carrierCode))
        {
            return null;
        }

        // Lowercasing matches the stored form, so "UPS" and "ups" find the same document.
        var filter = Builders<CarrierAccountSetting>.Filter.Eq(s => s.TenantId, tenantId)
                     & Builders<CarrierAccountSetting>.Filter.Eq(s => s.CarrierCode, carrierCode.ToLowerInvariant());

        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<List<CarrierAccountSetting>> ListAsync(string tenantId)
    {
        var filter = Builders<CarrierAccountSetting>.Filter.Eq(s => s.TenantId, tenantId);
        return await Collection.Find(filter).ToListAsync();
    }

    public async Task<CarrierAccountSetting> UpsertAsync(CarrierAccountSetting setting)
    {
        if (setting == null)
        {
            throw new ArgumentNullException(nameof(setting));
        }

        if (string.IsNullOrWhiteSpace(setting.TenantId))
        {
            throw new ArgumentException("TenantId is required");
        }

        if (string.IsNullOrWhiteSpace(setting.CarrierCode))
        {
            throw new ArgumentException("CarrierCode is required");
        }

        // Lowercasing before the filter is built keeps one document per tenant and code whatever
        // casing the caller used.
        setting.CarrierCode = setting.CarrierCode.ToLowerInvariant();
        setting.UpdatedAt = DateTime.UtcNow;

        var filter = Builders<CarrierAccountSetting>.Filter.Eq(s => s.TenantId, setting.TenantId)
                     & Builders<CarrierAccountSetting>.Filter.Eq(s => s.CarrierCode, setting.CarrierCode);

        var existing = await Collection.Find(filter).FirstOrDefaultAsync();

        if (existing == null)
        {
            // A caller-supplied Id is kept only when inserting a new document.
            if (setting.Id.IsNullOrEmpty())
            {
                setting.Id = DbObjectId.NewId();
            }

            await Collection.InsertOneAsync(setting);
            return setting;
        }

        // Reusing the stored Id keeps the replacement from changing _id, which MongoDB does not
        // allow on a replace.
        setting.Id = existing.Id;
        var result = await Collection.ReplaceOneAsync(filter, setting);
        // When the replacement changed nothing (ModifiedCount 0), the stored document is returned,
        // though the passed setting has already been lowercased and timestamped.
        return result.ModifiedCount > 0 ? setting : existing;
    }

    public async Task<bool> DeleteAsync(string tenantId, string carrierCode)
    {
        var filter = Builders<CarrierAccountSetting>.Filter.Eq(s => s.TenantId, tenantId)
                     & Builders<CarrierAccountSetting>.Filter.Eq(s => s.CarrierCode, carrierCode.ToLowerInvariant());

        // False means no document matched the tenant and code.
        var result = await Collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }
}
