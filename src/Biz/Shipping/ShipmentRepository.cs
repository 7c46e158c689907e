using TorroZo.Biz.Shipping;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Biz.Shipping;

/// <summary>
/// MongoDB implementation of IShipmentRepository
/// </summary>
public class ShipmentRepository : PlatformDbRepository<PlatformDb>, IShipmentRepository
{
    /// <summary>
    /// Tenant context for filtering queries by tenant
    /// BR-07: Mandatory tenant isolation
    /// </summary>
    private readonly TorroZo.Common.Security.ITenantContext _tenantContext;

    /// <summary>
    /// Constructor with tenant context (PREFERRED - use this)
    /// </summary>
    public ShipmentRepository(
        PlatformDb dbCentre, 
        TorroZo.Common.Infrastructure.IAppConfig appConfig,
        TorroZo.Common.Security.ITenantContext tenantContext) 
        : base(dbCentre, appConfig)
    {
        // A null context is refused here; a missing tenant id is only caught when a query runs.
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
    }

    /// <summary>
    /// Constructor without tenant context (DEPRECATED - use for testing only)
    /// Uses anonymous tenant context - should not be used in production!
    /// </summary>
    public ShipmentRepository(
        PlatformDb dbCentre, 
        TorroZo.Common.Infrastructure.IAppConfig appConfig) 
        : this(dbCentre, appConfig, new DefaultTenantContext())
    {
    }

    private IMongoCollection<Shipment> Collection => DbCentre.GetCollection<Shipment>("shipments");

    /// <summary>
    /// Current tenant ID from the request context (fail-closed per BR-07).
    /// </summary>
    private string? CurrentTenantId => _tenantContext.TenantId;

    public async Task<Shipment?> GetByIdAsync(string id)
    {
        // Any id not exactly 24 characters is treated as not found before it is turned into a
        // DbObjectId.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
        {
            return null;
        }

        // The tenant filter is added after the id, so another tenant's shipment with this id
        // returns null rather than throwing.
        var filter = Builders<Shipment>.Filter.Eq(e => e.Id, new DbObjectId(id));
        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<List<Shipment>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? orderId = null,
        string? carrierCode = null,
        ShipmentStatus? status = null)
    {
        var filter = Builders<Shipment>.Filter.Empty;

        if (!string.IsNullOrWhiteSpace(orderId))
        {
            // orderId is not length-checked here, unlike GetByIdAsync.
            filter &= Builders<Shipment>.Filter.Eq(s => s.OrderId, new DbObjectId(orderId));
        }

        if (!string.IsNullOrWhiteSpace(carrierCode))
        {
            filter &= Builders<Shipment>.Filter.Eq(s => s.CarrierCode, carrierCode);
        }

        if (status.HasValue)
        {
            filter &= Builders<Shipment>.Filter.Eq(s => s.ShipmentStatus, status.Value);
        }

        filter = ApplyTenantScope(filter);

        // Page is 1-based: page 3 with pageSize 20 skips 40. Page 0 or below gives a negative
        // skip. No sort is applied, so page contents follow the server's natural order.
        var skip = (page - 1) * pageSize;
        return await Collection
            .Find(filter)
            .Skip(skip)
            .Limit(pageSize)
            .ToListAsync();
    }

    public async Task<Shipment> CreateAsync(Shipment shipment)
    {
        if (shipment == null)
        {
            throw new ArgumentNullException(nameof(shipment));
        }

        if (shipment.Id.IsNullOrEmpty())
        {
            shipment.Id = DbObjectId.NewId();
        }

        // The tenant is required before insert even when the shipment already carries a TenantId.
        var tenantId = RequireTenantId();
        if (string.IsNullOrEmpty(shipment.TenantId))
        {
            shipment.TenantId = tenantId;
        }

        // A shipment pre-stamped with another tenant is rejected instead of being written into the
        // wrong tenant's data.
        if (shipment.TenantId != tenantId)
        {
            throw new InvalidOperationException("Shipment tenant does not match the current tenant");
        }

        shipment.CreatedAt = DateTime.UtcNow;
        shipment.UpdatedAt = DateTime.UtcNow;

        await Collection.InsertOneAsync(shipment);
        return shipment;
    }

    public async Task<bool> UpdateAsync(Shipment shipment)
    {
        if (shipment == null)
        {
            throw new ArgumentNullException(nameof(shipment));
        }

        // UpdatedAt is set before the replace, so the caller's object carries the new timestamp
        // even when nothing matches.
        shipment.UpdatedAt = DateTime.UtcNow;

        var filter = Builders<Shipment>.Filter.Eq(e => e.Id, shipment.Id);
        filter = ApplyTenantScope(filter);

        // As on create, a blank TenantId takes the current tenant, and a shipment stamped with
        // another tenant is not written, so an update cannot move it out of or across tenants.
        if (string.IsNullOrEmpty(shipment.TenantId))
        {
            shipment.TenantId = RequireTenantId();
        }
        if (shipment.TenantId != CurrentTenantId)
        {
            return false;
        }

        var result = await Collection.ReplaceOneAsync(filter, shipment);
        // ModifiedCount is zero both when no document matches the id and tenant and when the
        // replacement changes nothing, so false does not always mean not found.
        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
        {
            return false;
        }

        var filter = Builders<Shipment>.Filter.Eq(e => e.Id, new DbObjectId(id));
        filter = ApplyTenantScope(filter);

        var result = await Collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    public async Task<List<Shipment>> GetByCarrierAsync(string carrierCode, int limit = 100)
    {
        var filter = Builders<Shipment>.Filter.Eq(s => s.CarrierCode, carrierCode);
        filter = ApplyTenantScope(filter);

        return await Collection
            .Find(filter)
            .Limit(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Returns the first match only, so a tracking number shared across tenants or carriers yields
    /// one arbitrary shipment unless a carrier code narrows it.
    /// </summary>
    public async Task<Shipment?> GetByTrackingNumberAsync(string trackingNumber, string? carrierCode = null)
    {
        if (string.IsNullOrWhiteSpace(trackingNumber))
        {
            return null;
        }

        var filter = Builders<Shipment>.Filter.Eq(s => s.TrackingNumber, trackingNumber);
        if (!string.IsNullOrWhiteSpace(carrierCode))
        {
            // Carrier codes are matched in lower case, so "UPS" and "ups" find the same shipment;
            // the tracking number is matched exactly as given.
            filter &= Builders<Shipment>.Filter.Eq(s => s.CarrierCode, carrierCode.ToLowerInvariant());
        }

        // Webhook lookup path: no user session here, so this query is intentionally
        // unscoped. Callers MUST validate carrier credentials and resolve the tenant
        // from the resulting shipment before updating any status.

        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<bool> UpdateFromWebhookAsync(Shipment shipment)
    {
        ArgumentNullException.ThrowIfNull(shipment);

        // This path has no tenant context, so the shipment itself must carry a resolved tenant,
        // carrier and tracking number before its fields are used as the scope.
        if (string.IsNullOrWhiteSpace(shipment.TenantId) ||
            string.IsNullOrWhiteSpace(shipment.CarrierCode) ||
            string.IsNullOrWhiteSpace(shipment.TrackingNumber))
        {
            throw new InvalidOperationException(
                "Webhook shipment must carry a resolved tenant, carrier and tracking number");
        }

        // Id alone is not trusted here: tenant, carrier and tracking number must all still match
        // the stored document, so a shipment resolved for one tenant cannot overwrite another
        // tenant's record.
        var filter = Builders<Shipment>.Filter.Eq(s => s.Id, shipment.Id)
                     & Builders<Shipment>.Filter.Eq(s => s.TenantId, shipment.TenantId)
                     & Builders<Shipment>.Filter.Eq(s => s.CarrierCode, shipment.CarrierCode)
                     & Builders<Shipment>.Filter.Eq(s => s.TrackingNumber, shipment.TrackingNumber);
        shipment.UpdatedAt = DateTime.UtcNow;

        // ModifiedCount counts only changed documents, so a matched replace with identical content
        // returns false, and any mismatch in the filter also returns false.
        var result = await Collection.ReplaceOneAsync(filter, shipment);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Throws if no tenant is in context. Operations must never run unscoped (BR-07).
    /// </summary>
    private string RequireTenantId()
    {
        var tenantId = CurrentTenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            throw new InvalidOperationException(
                "Tenant context is required for shipment operations (BR-07 fail-closed)");
        }

        return tenantId;
    }

    /// <summary>
    /// Apply tenant filter to MongoDB queries
    /// BR-07: Mandatory tenant isolation - every query must filter by tenant_id
    /// </summary>
    /// <param name="filter">Original filter</param>
    /// <returns>Filter with tenant_id constraint added</returns>
    private FilterDefinition<Shipment> ApplyTenantScope(FilterDefinition<Shipment> filter)
    {
        // Calls RequireTenantId, so every scoped query throws rather than running without a tenant
        // filter.
        return filter & Builders<Shipment>.Filter.Eq(s => s.TenantId, RequireTenantId());
    }

    /// <summary>
    /// Default anonymous tenant context for backward compatibility
    /// Used when no explicit tenant context is provided
    /// WARNING: Returns null tenant - tenant-scoped operations will throw
    /// </summary>
    private sealed class DefaultTenantContext : TorroZo.Common.Security.ITenantContext
    {
        /// <summary>
        /// Get tenant ID from request context
        /// Returns null for anonymous/unauthenticated access
        /// </summary>
        public string? TenantId => null;  // No tenant = fails BR-07 validation

        public string? UserId => null;
        public IReadOnlyList<string>? Roles => Array.Empty<string>();
        public bool IsValid => false;
    }
}
