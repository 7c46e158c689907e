/*
 * Declares a store for shipping rate entries keyed by a cache key, with upsert, delete and
 * parameterless stale expiry.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

public interface IShippingRateCacheRepository
{
    Task<ShippingRateCacheEntry> GetAsync(string cacheKey);
    Task<ShippingRateCacheEntry> UpsertAsync(ShippingRateCacheEntry entry);
    Task<bool> DeleteAsync(string cacheKey);
    Task<bool> ExpireStaleAsync();
}
