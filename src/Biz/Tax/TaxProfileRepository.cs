/*
 * Keeps tax profiles in tax_profiles, each stamped with a TenantId. Every read, update and delete
 * combines its filter with the current ITenantContext tenant, or with the "__no_tenant__" sentinel
 * when there is none. CreateAsync fills an empty TenantId the same way, so new profiles land where
 * those filters look.
 */
using MongoDB.Driver;
using TorroZo.Biz.Tax;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform.Biz.Tax;

public class TaxProfileRepository(
    PlatformDb dbCentre,
    TorroZo.Common.Infrastructure.IAppConfig appConfig,
    ITenantContext tenantContext) : PlatformDbRepository<PlatformDb>(dbCentre, appConfig), ITaxProfileRepository
{
    /// <summary>
    /// A null context is rejected at construction, so CurrentTenantId can be read later without a
    /// null check.
    /// </summary>
    private readonly ITenantContext _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));

    /// <summary>
    /// With this constructor every lookup and write is confined to the "__no_tenant__" partition.
    /// </summary>
    public TaxProfileRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : this(dbCentre, appConfig, new DefaultTenantContext()) { }

    private IMongoCollection<TaxProfile> Collection => DbCentre.GetCollection<TaxProfile>("tax_profiles");
    private string? CurrentTenantId => _tenantContext.TenantId;

    public async Task<TaxProfile?> GetByIdAsync(string id)
    {
        // Ids that are blank or not exactly 24 characters return null without a query.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return null;
        var filter = Builders<TaxProfile>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<TaxProfile?> GetByTenantIdAsync(string tenantId)
    {
        if (string.IsNullOrEmpty(tenantId))
            return null;
        // The argument and the context tenant must both match; for example tenantId "t2" under
        // context "t1" gives a filter no document can satisfy, so the result is null.
        var filter = Builders<TaxProfile>.Filter.Eq(e => e.TenantId, tenantId);
        filter = ApplyTenantScope(filter);
        // If several profiles share the tenant, the first one the server returns is used.
        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<TaxProfile> CreateAsync(TaxProfile profile)
    {
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));
        if (profile.Id.IsNullOrEmpty())
            profile.Id = TorroZo.DbObjectId.NewId();
        // An explicit TenantId on the profile is kept. Only an empty one is filled from the
        // context, falling back to the "__no_tenant__" partition that ApplyTenantScope reads.
        if (string.IsNullOrEmpty(profile.TenantId))
            profile.TenantId = string.IsNullOrEmpty(CurrentTenantId) ? "__no_tenant__" : CurrentTenantId;

        await Collection.InsertOneAsync(profile);
        return profile;
    }

    public async Task<bool> UpdateAsync(TaxProfile profile)
    {
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));
        // The fresh timestamp makes a matched replace differ from the stored document, so
        // ModifiedCount reflects the match.
        profile.UpdatedAt = DateTime.UtcNow;

        var filter = Builders<TaxProfile>.Filter.Eq(e => e.Id, profile.Id);
        // Only the stored document must belong to the current tenant; the TenantId on the incoming
        // profile is not compared.
        filter = ApplyTenantScope(filter);

        var result = await Collection.ReplaceOneAsync(filter, profile);
        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return false;
        var filter = Builders<TaxProfile>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);

        var result = await Collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    private FilterDefinition<TaxProfile> ApplyTenantScope(FilterDefinition<TaxProfile> filter)
    {
        // A null or empty context tenant is read as the "__no_tenant__" partition that CreateAsync
        // writes to.
        if (string.IsNullOrEmpty(CurrentTenantId))
            return filter & Builders<TaxProfile>.Filter.Eq(e => e.TenantId, "__no_tenant__");
        return filter & Builders<TaxProfile>.Filter.Eq(e => e.TenantId, CurrentTenantId);
    }

    /// <summary>
    /// Context with no tenant, no user and no roles, and IsValid false.
    /// </summary>
    private sealed class DefaultTenantContext : ITenantContext
    {
        public string? TenantId => null;
        public string? UserId => null;
        public IReadOnlyList<string> Roles => Array.Empty<string>();
        public bool IsValid => false;
    }
}
