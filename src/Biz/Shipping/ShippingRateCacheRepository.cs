using System;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Shipping
{
    public class ShippingRateCacheRepository : PlatformDbRepository<PlatformDb>, IShippingRateCacheRepository
    {
        public ShippingRateCacheRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
        {
        }

        private IMongoCollection<ShippingRateCacheEntry> Collection
            => DbCentre.GetCollection<ShippingRateCacheEntry>("shipping_rate_snapshots");

        public async Task<ShippingRateCacheEntry> GetAsync(string cacheKey)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
                return null;
            // Expiry is checked on read; an expired entry is deleted and reported as missing.
            var entry = await Collection.Find(e => e.CacheKey == cacheKey).FirstOrDefaultAsync();
            // Treat expired entries as absent
            if (entry != null && entry.ExpiresAt < DateTime.UtcNow)
            {
                // The delete also checks the expiry, so a fresh entry upserted under the same key
                // (which keeps the stored Id) in the meantime is not removed.
                await Collection.DeleteOneAsync(e => e.Id == entry.Id && e.ExpiresAt < DateTime.UtcNow);
                return null;
            }
            return entry;
        }

        public async Task<ShippingRateCacheEntry> UpsertAsync(ShippingRateCacheEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (string.IsNullOrWhiteSpace(entry.CacheKey))
                throw new ArgumentException("CacheKey is required");
            if (entry.Id.IsNullOrEmpty())
                entry.Id = DbObjectId.NewId();
            // CachedAt always takes the server time, overwriting any caller value.
            entry.CachedAt = DateTime.UtcNow;
            // Default TTL: 5 minutes if caller hasn't set a future expiry
            if (entry.ExpiresAt <= entry.CachedAt)
                entry.ExpiresAt = entry.CachedAt.AddMinutes(5);
            var filter = Builders<ShippingRateCacheEntry>.Filter.Eq(e => e.CacheKey, entry.CacheKey);
            // Upsert by CacheKey keeps one entry per key; a replaced entry keeps the stored Id, as
            // the server refuses a replacement that changes _id.
            var stored = await Collection.Find(filter).FirstOrDefaultAsync();
            if (stored != null)
                entry.Id = stored.Id;
            await Collection.ReplaceOneAsync(filter, entry, new ReplaceOptions { IsUpsert = true });
            return entry;
        }

        public async Task<bool> DeleteAsync(string cacheKey)
        {
            var result = await Collection.DeleteOneAsync(e => e.CacheKey == cacheKey);
            return result.DeletedCount > 0;
        }

        public async Task<bool> ExpireStaleAsync()
        {
            // Remove all entries whose ExpiresAt has passed
            var result = await Collection.DeleteManyAsync(e => e.ExpiresAt < DateTime.UtcNow);
            // False means nothing had expired, not a failure.
            return result.DeletedCount > 0;
        }
    }
}
