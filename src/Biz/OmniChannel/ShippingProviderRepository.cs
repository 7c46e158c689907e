/*
 * Reads and writes shipping provider documents in the "shipping_providers" collection through
 * DbCentre, which comes from the base repository. Each method wraps its database call in a
 * try/catch, so callers see failures as null, false or an empty list rather than exceptions. All
 * methods except GetByCountryAsync log the error through AppConfig. Listing and country lookups
 * load the whole collection and filter it in memory.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.OmniChannel;

public class ShippingProviderRepository : PlatformDbRepository<PlatformDb>, IShippingProviderRepository
{
    public ShippingProviderRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    public async Task<ShippingProvider> GetByIdAsync(string id)
    {
        try
        {
            // The string id is turned into a DbObjectId for the match, and any exception, whether
            // from that conversion or from the query, ends in the null below.
            return await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching shipping provider by id: {Id}", id);
            return null;
        }
    }

    public async Task<List<ShippingProvider>> ListAsync(int page = 1, int pageSize = 20, bool? isActive = null, string country = null)
    {
        try
        {
            // Every document is fetched before any filter runs, so the cost grows with the
            // collection size rather than with pageSize.
            var all = (await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").FindAsync(e => true)).ToList();

            if (isActive.HasValue)
            {
                all = all.Where(e => e.IsActive == isActive.Value).ToList();
            }

            if (!string.IsNullOrWhiteSpace(country))
            {
                all = all.Where(e => e.SupportedCountries.Contains(country)).ToList();
            }

            // Paging runs after both filters; for page 3 and pageSize 20, skip is 40 and items 41
            // to 60 of the filtered list are returned.
            var skip = (page - 1) * pageSize;
            return all.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing shipping providers: page={Page}, isActive={IsActive}, country={Country}", page, isActive, country);
            return new List<ShippingProvider>();
        }
    }

    public async Task<ShippingProvider> CreateAsync(ShippingProvider provider)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").InsertOneAsync(provider);
            return provider;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating shipping provider: {Name}", provider.Name);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(ShippingProvider provider)
    {
        try
        {
            // Matches on the provider's own Id, so the object passed in must already carry the
            // stored id.
            return await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").ReplaceOneAsync(e => e.Id == provider.Id, provider);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating shipping provider: {Id}", provider.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // True only reports that no exception occurred; the delete result is not inspected, so
            // an id that matches nothing still returns true.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting shipping provider: {Id}", id);
            return false;
        }
    }

    public async Task<List<ShippingProvider>> GetByCountryAsync(string countryCode)
    {
        try
        {
            return (await DbCentre.GetMongoDbCollection<ShippingProvider>("shipping_providers").FindAsync(e => true)).ToList()
                .Where(e => e.SupportedCountries.Contains(countryCode)).ToList();
        }
        catch
        {
            // Unlike the other methods, a failure here is not logged.
            return new List<ShippingProvider>();
        }
    }
}
