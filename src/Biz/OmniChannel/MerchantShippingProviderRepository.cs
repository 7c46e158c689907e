/*
 * Reads and writes merchant shipping provider records in the "merchant_shipping_providers" MongoDB
 * collection, fetching that collection from DbCentre on every call. Every method catches any
 * exception, logs it through AppConfig with the key argument, and returns a fallback value (null,
 * an empty list or false) instead of throwing.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.OmniChannel;

public class MerchantShippingProviderRepository
    : PlatformDbRepository<PlatformDb>, IMerchantShippingProviderRepository {
    public MerchantShippingProviderRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig) {
    }

    /// <summary>
    /// Any error during the lookup, including one raised while building the DbObjectId from the id
    /// string, is logged with that id and gives null.
    /// </summary>
    public async Task<MerchantShippingProvider> GetByIdAsync(string id) {
        try {
            return await DbCentre.GetMongoDbCollection<MerchantShippingProvider>(collectionName: "merchant_shipping_providers")
                .FindOneAsync(predicate: e => e.Id == new DbObjectId(id));
        }
        catch (Exception e) {
            AppConfig.LogError(exception: e, message: "Error fetching merchant shipping provider by id: {Id}", args: id);
            return null;
        }
    }

    public async Task<List<MerchantShippingProvider>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string merchantId = null,
        bool? isActive = null) {
        try {
            // The match-all filter loads every document, so the merchant and active filters and
            // the paging below all run in memory on the full list.
            var list =
                (await DbCentre.GetMongoDbCollection<MerchantShippingProvider>(collectionName: "merchant_shipping_providers")
                    .FindAsync(e => true)).ToList();
            if (!string.IsNullOrWhiteSpace(merchantId)) {
                // The merchantId argument is matched against MerchantId. An id that does not parse
                // throws here, and the catch then returns an empty list.
                list = list.Where(e => e.MerchantId == new DbObjectId(merchantId)).ToList();
            }

            if (isActive.HasValue) {
                list = list.Where(e => e.IsActive == isActive.Value).ToList();
            }

            // With page 3 and pageSize 20, skip is 40 and items 41 to 60 come back. Page 0 gives
            // skip -20, which Skip treats as 0, so the first page is returned. A page past the end
            // gives an empty list.
            var skip = (page - 1) * pageSize;
            return list.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception e) {
            AppConfig.LogError(exception: e, message: "Error listing merchant shipping providers: page={Page}, merchantId={MerchantId}", args: new object[] { page, merchantId });
            return new List<MerchantShippingProvider>();
        }
    }

    public async Task<MerchantShippingProvider> CreateAsync(MerchantShippingProvider msp) {
        try {
            // On success the same instance that was passed in is returned; a failed insert returns
            // null.
            await DbCentre.GetMongoDbCollection<MerchantShippingProvider>(collectionName: "merchant_shipping_providers")
                .InsertOneAsync(document: msp);
            return msp;
        }
        catch (Exception e) {
            AppConfig.LogError(exception: e, message: "Error creating merchant shipping provider: {MerchantName}", args: msp.MerchantName);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(MerchantShippingProvider msp) {
        try {
            // The stored document whose Id equals msp.Id is replaced as a whole, not patched field
            // by field.
            return await DbCentre.GetMongoDbCollection<MerchantShippingProvider>(collectionName: "merchant_shipping_providers")
                .ReplaceOneAsync(filter: e => e.Id == msp.Id, replacement: msp);
        }
        catch (Exception e) {
            AppConfig.LogError(exception: e, message: "Error updating merchant shipping provider: {Id}", args: msp.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id) {
        try {
            // True means only that the delete call finished without an exception, whether or not a
            // document matched the id.
            await DbCentre.GetMongoDbCollection<MerchantShippingProvider>(collectionName: "merchant_shipping_providers")
                .DeleteOneAsync(filter: e => e.Id == new DbObjectId(id));
            return true;
        }
        catch (Exception e) {
            AppConfig.LogError(exception: e, message: "Error deleting merchant shipping provider: {Id}", args: id);
            return false;
        }
    }
}
