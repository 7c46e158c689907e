using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Shipping
{
    /// <summary>
    /// PlatformDb persistence for <see cref="ShippingZone"/> rows. All operations are tenant-scoped
    /// via <see cref="TorroZo.Common.Security.ITenantContext"/>; reads return null for other tenants'
    /// rows and updates / deletes return false.
    /// </summary>
    public class ShippingZoneRepository : PlatformDbRepository<PlatformDb>, IShippingZoneRepository, IScopedService, IOEliteService
    {
        private readonly ITenantContext _tenantContext;

        public ShippingZoneRepository(PlatformDb dbCentre, IAppConfig appConfig, ITenantContext tenantContext)
            : base(dbCentre, appConfig)
        {
            // The two-argument constructor passes a context whose TenantId is null, so such
            // instances read and write only the no-tenant partition.
            _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        }

        /// <summary>
        /// Convenience constructor that falls back to a tenant-less context; all calls then scope
        /// to the no-tenant partition.
        /// </summary>
        public ShippingZoneRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : this(dbCentre, appConfig, new DefaultTenantContext())
        {
        }

        private IMongoCollection<ShippingZone> Collection =>
            DbCentre.GetCollection<ShippingZone>("shipping_zones");

        /// <summary>
        /// Read on every call, so a tenant context that changes during the scope changes which rows
        /// later calls see.
        /// </summary>
        private string? CurrentTenantId => _tenantContext.TenantId;

        public async Task<ShippingZone?> GetByIdAsync(string id)
        {
            // Ids that are not exactly 24 characters are rejected before DbObjectId is built, so
            // malformed input returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            {
                return null;
            }
            var filter = Builders<ShippingZone>.Filter.Eq(e => e.Id, new DbObjectId(id));
            filter = ApplyTenantScope(filter);
            return await Collection.Find(filter).FirstOrDefaultAsync();
        }

        public async Task<List<ShippingZone>> ListAsync(bool? isActive = null)
        {
            var filter = Builders<ShippingZone>.Filter.Empty;
            if (isActive.HasValue)
            {
                filter &= Builders<ShippingZone>.Filter.Eq(e => e.IsActive, isActive.Value);
            }
            filter = ApplyTenantScope(filter);
            return await Collection.Find(filter).ToListAsync();
        }

        public async Task<ShippingZone> CreateAsync(ShippingZone zone)
        {
            if (zone is null)
            {
                throw new ArgumentNullException(nameof(zone));
            }
            if (zone.Id.IsNullOrEmpty())
            {
                zone.Id = DbObjectId.NewId();
            }
            // A zone created without a tenant id takes the current tenant, or with none the
            // "__no_tenant__" partition that ApplyTenantScope reads.
            if (string.IsNullOrEmpty(zone.TenantId))
            {
                zone.TenantId = string.IsNullOrEmpty(CurrentTenantId) ? "__no_tenant__" : CurrentTenantId;
            }
            await Collection.InsertOneAsync(zone);
            return zone;
        }

        public async Task<bool> UpdateAsync(ShippingZone zone)
        {
            if (zone is null)
            {
                throw new ArgumentNullException(nameof(zone));
            }
            // Not checked for an empty Id; replacing a zone that has no Id matches nothing and
            // returns false.
            var filter = Builders<ShippingZone>.Filter.Eq(e => e.Id, zone.Id);
            filter = ApplyTenantScope(filter);
            // As on create, a blank tenant id takes the caller's partition, and a zone that names
            // another is not written, so an update cannot move it out of the caller's scope.
            var tenantId = string.IsNullOrEmpty(CurrentTenantId) ? "__no_tenant__" : CurrentTenantId;
            if (string.IsNullOrEmpty(zone.TenantId))
            {
                zone.TenantId = tenantId;
            }
            if (zone.TenantId != tenantId)
            {
                return false;
            }
            var result = await Collection.ReplaceOneAsync(filter, zone);
            // ModifiedCount is 0 when the replacement is identical to the stored row, so an
            // unchanged save reports false even though the row exists.
            return result.ModifiedCount > 0;
        }

        public async Task<bool> DeleteAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            {
                return false;
            }
            var filter = Builders<ShippingZone>.Filter.Eq(e => e.Id, new DbObjectId(id));
            filter = ApplyTenantScope(filter);
            var result = await Collection.DeleteOneAsync(filter);
            return result.DeletedCount > 0;
        }

        private FilterDefinition<ShippingZone> ApplyTenantScope(FilterDefinition<ShippingZone> filter)
        {
            var tenantId = CurrentTenantId;
            // Null and empty tenant ids both fall back to the sentinel, so tenant-less callers
            // never see real tenants' rows.
            if (string.IsNullOrEmpty(tenantId))
            {
                return filter & Builders<ShippingZone>.Filter.Eq(e => e.TenantId, "__no_tenant__");
            }
            return filter & Builders<ShippingZone>.Filter.Eq(e => e.TenantId, tenantId);
        }

        private sealed class DefaultTenantContext : ITenantContext
        {
            public string? TenantId => null;
            public string? UserId => null;
            public IReadOnlyList<string> Roles => Array.Empty<string>();
            public bool IsValid => false;
        }
    }
}
