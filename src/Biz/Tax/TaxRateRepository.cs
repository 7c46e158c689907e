/*
 * Stores tax rates in tax_rates, scoped by tenant: lookup, list, update and delete add a TenantId
 * filter from ITenantContext, with "__no_tenant__" used when there is no tenant. ListAsync narrows
 * further by active flag, country code and tax class, each applied only when given. CreateAsync
 * assigns a missing id and tenant before inserting.
 */
using MongoDB.Driver;
using TorroZo.Biz.Tax;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform.Biz.Tax;

public class TaxRateRepository(
    PlatformDb dbCentre,
    TorroZo.Common.Infrastructure.IAppConfig appConfig,
    ITenantContext tenantContext) : PlatformDbRepository<PlatformDb>(dbCentre, appConfig), ITaxRateRepository
{
    /// <summary>
    /// A null context is rejected at construction, so CurrentTenantId can be read later without a
    /// null check.
    /// </summary>
    private readonly ITenantContext _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));

    /// <summary>
    /// With this constructor every lookup and write is confined to the "__no_tenant__" partition.
    /// </summary>
    public TaxRateRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : this(dbCentre, appConfig, new DefaultTenantContext()) { }

    private IMongoCollection<TaxRate> Collection => DbCentre.GetCollection<TaxRate>("tax_rates");
    private string? CurrentTenantId => _tenantContext.TenantId;

    public async Task<TaxRate?> GetByIdAsync(string id)
    {
        // Ids that are blank or not exactly 24 characters return null without a query.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return null;
        var filter = Builders<TaxRate>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<List<TaxRate>> ListAsync(bool? isActive = null, string? countryCode = null, TaxClass? taxClass = null)
    {
        // Each supplied argument adds one equality clause; for example isActive true and
        // countryCode "DE" with no taxClass gives IsActive = true AND CountryCode = "DE" AND
        // TenantId = current tenant.
        var filter = Builders<TaxRate>.Filter.Empty;

        if (isActive.HasValue)
            filter &= Builders<TaxRate>.Filter.Eq(e => e.IsActive, isActive.Value);
        // An empty country code is treated like null, and a given code is matched exactly, with no
        // case folding.
        if (!string.IsNullOrEmpty(countryCode))
            filter &= Builders<TaxRate>.Filter.Eq(e => e.CountryCode, countryCode);
        if (taxClass.HasValue)
            filter &= Builders<TaxRate>.Filter.Eq(e => e.TaxClass, taxClass.Value);

        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).ToListAsync();
    }

    public async Task<TaxRate> CreateAsync(TaxRate rate)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));
        // An existing Id is kept and inserted as given.
        if (rate.Id.IsNullOrEmpty())
            rate.Id = TorroZo.DbObjectId.NewId();
        // Only an empty TenantId is taken from the context (with no tenant, the "__no_tenant__"
        // partition that ApplyTenantScope reads). A value already set on the rate is inserted as given.
        if (string.IsNullOrEmpty(rate.TenantId))
            rate.TenantId = string.IsNullOrEmpty(CurrentTenantId) ? "__no_tenant__" : CurrentTenantId;

        await Collection.InsertOneAsync(rate);
        return rate;
    }

    public async Task<bool> UpdateAsync(TaxRate rate)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));

        // The Id is used as given, with none of the length checks that the string-id methods
        // apply.
        var filter = Builders<TaxRate>.Filter.Eq(e => e.Id, rate.Id);
        filter = ApplyTenantScope(filter);

        var result = await Collection.ReplaceOneAsync(filter, rate);
        // No field is stamped here, so replacing a rate with identical contents matches but
        // reports zero modified and returns false.
        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        // Ids that are blank or not exactly 24 characters return false without a delete.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return false;
        var filter = Builders<TaxRate>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);

        var result = await Collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    private FilterDefinition<TaxRate> ApplyTenantScope(FilterDefinition<TaxRate> filter)
    {
        // A null or empty context tenant is read as the "__no_tenant__" partition that CreateAsync
        // writes to.
        if (string.IsNullOrEmpty(CurrentTenantId))
            return filter & Builders<TaxRate>.Filter.Eq(e => e.TenantId, "__no_tenant__");
        return filter & Builders<TaxRate>.Filter.Eq(e => e.TenantId, CurrentTenantId);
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
