/*
 * Stores carrier configurations in the carrier_configs collection in two kinds: platform entries
 * with an empty TenantId, and BYO entries owned by one tenant. Lookups, lists, updates and deletes
 * by id add a tenant filter built from the injected ITenantContext, while GetPlatformAsync and
 * GetByoAsync build their scope explicitly. CreateAsync and UpdateAsync first check that the
 * account mode fits the TenantId and that the credential fields decrypt, and throw before writing
 * if either check fails. ApplyTenantScope maps an empty context tenant to a sentinel rather than
 * to an empty string, so the scoped methods never match platform entries.
 */
using MongoDB.Driver;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform.Biz.Shipping;

public class CarrierConfigRepository(
    PlatformDb dbCentre,
    TorroZo.Common.Infrastructure.IAppConfig appConfig,
    ITenantContext tenantContext) : PlatformDbRepository<PlatformDb>(dbCentre, appConfig), ICarrierConfigRepository
{
    /// <summary>
    /// A null context is rejected at construction, so CurrentTenantId can be read later without a
    /// null check.
    /// </summary>
    private readonly ITenantContext _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));

    /// <summary>
    /// This context reports a null TenantId, so every scoped query and update made through this
    /// constructor is confined to the "__no_tenant__" partition.
    /// </summary>
    public CarrierConfigRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : this(dbCentre, appConfig, new DefaultTenantContext()) { }

    private IMongoCollection<CarrierConfig> Collection => DbCentre.GetCollection<CarrierConfig>("carrier_configs");
    private string? CurrentTenantId => _tenantContext.TenantId;

    public async Task<CarrierConfig?> GetByIdAsync(string id)
    {
        // Ids that are blank or not exactly 24 characters return null without a query, before a
        // DbObjectId is built from them.
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return null;
        var filter = Builders<CarrierConfig>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<CarrierConfig?> GetPlatformAsync(string carrierCode)
    {
        if (string.IsNullOrWhiteSpace(carrierCode))
            return null;

        // The code is lowercased before matching, so "ABC" and "abc" look up the same entry; a
        // stored code only matches if it is stored in lowercase.
        var filter = Builders<CarrierConfig>.Filter.Eq(e => e.CarrierCode, carrierCode.ToLowerInvariant());
        filter &= Builders<CarrierConfig>.Filter.Eq(e => e.AccountMode, CarrierAccountMode.Platform);
        // BR-16-050 ROI: platform configs stored with empty TenantId while the
        // caller's ITenantContext may carry a platform-admin TenantId. Read
        // path is explicit about scope, avoiding cross-tenant leakage via
        // ApplyTenantScope.
        filter &= Builders<CarrierConfig>.Filter.Eq(e => e.TenantId, string.Empty);
        // Inactive platform entries are not returned, and with several active matches
        // FirstOrDefaultAsync yields whichever document the server returns first.
        filter &= Builders<CarrierConfig>.Filter.Eq(e => e.IsActive, true);

        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<CarrierConfig?> GetByoAsync(string tenantId, string configId)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(configId) || configId.Length != 24)
            return null;

        var filter = Builders<CarrierConfig>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(configId));
        // Scope comes from the tenantId argument, not from ITenantContext, and the Byo clause
        // below keeps platform entries out even when the id matches one.
        filter &= Builders<CarrierConfig>.Filter.Eq(e => e.TenantId, tenantId);
        filter &= Builders<CarrierConfig>.Filter.Eq(e => e.AccountMode, CarrierAccountMode.Byo);

        return await Collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task<List<CarrierConfig>> ListAsync(bool? isActive = null)
    {
        // Starting from an empty filter means isActive null lists both active and inactive entries
        // within the tenant scope.
        var filter = Builders<CarrierConfig>.Filter.Empty;
        if (isActive.HasValue)
            filter &= Builders<CarrierConfig>.Filter.Eq(e => e.IsActive, isActive.Value);
        filter = ApplyTenantScope(filter);
        return await Collection.Find(filter).ToListAsync();
    }

    public async Task<CarrierConfig> CreateAsync(CarrierConfig config)
    {
        if (config == null)
            throw new ArgumentNullException(nameof(config));
        // Mode is checked before an Id is assigned or anything is inserted, so a rejected config
        // leaves the call unchanged.
        ValidateAccountMode(config);
        if (config.Id.IsNullOrEmpty())
            config.Id = TorroZo.DbObjectId.NewId();
        // Credentials are mandatory; the webhook secret is checked only when present, so null or
        // "" is accepted.
        RequireCiphertext(config.EncryptedCredentials, nameof(CarrierConfig.EncryptedCredentials));
        if (!string.IsNullOrEmpty(config.EncryptedWebhookSecret))
            RequireCiphertext(config.EncryptedWebhookSecret, nameof(CarrierConfig.EncryptedWebhookSecret));
        await Collection.InsertOneAsync(config);
        return config;
    }

    public async Task<bool> UpdateAsync(CarrierConfig config)
    {
        if (config == null)
            throw new ArgumentNullException(nameof(config));
        ValidateAccountMode(config);
        // UpdatedAt is set before the checks below, so a config that is then rejected still has
        // its timestamp changed in memory.
        config.UpdatedAt = DateTime.UtcNow;
        RequireCiphertext(config.EncryptedCredentials, nameof(CarrierConfig.EncryptedCredentials));
        if (!string.IsNullOrEmpty(config.EncryptedWebhookSecret))
            RequireCiphertext(config.EncryptedWebhookSecret, nameof(CarrierConfig.EncryptedWebhookSecret));

        // A config that names another tenant than the current one is not written, so an update
        // cannot move it into another tenant's scope.
        if (config.TenantId != CurrentTenantId)
            return false;
        // Together with the tenant comparison above, the replace matches only when both the stored
        // document and the new one carry the current tenant.
        var filter = Builders<CarrierConfig>.Filter.Eq(e => e.Id, config.Id);
        filter = ApplyTenantScope(filter);

        var result = await Collection.ReplaceOneAsync(filter, config);
        // A missing id or a document in another tenant matches nothing and returns false rather
        // than throwing.
        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length != 24)
            return false;
        var filter = Builders<CarrierConfig>.Filter.Eq(e => e.Id, new TorroZo.DbObjectId(id));
        filter = ApplyTenantScope(filter);

        var result = await Collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Pairs Platform with an empty TenantId and Byo with a non-empty one; any other AccountMode
    /// value passes unchecked.
    /// </summary>
    private static void ValidateAccountMode(CarrierConfig config)
    {
        if (config.AccountMode == CarrierAccountMode.Platform && !string.IsNullOrEmpty(config.TenantId))
            throw new InvalidOperationException("Platform-scoped carrier configs must have an empty TenantId (BR-16-050)");
        if (config.AccountMode == CarrierAccountMode.Byo && string.IsNullOrEmpty(config.TenantId))
            throw new InvalidOperationException("BYO carrier configs require an explicit TenantId (BR-16-050)");
    }

    private static void RequireCiphertext(string? value, string fieldName)
    {
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException($"{fieldName} is required");
        try
        {
            // Decryption serves only as a format test: the plaintext result is discarded, and any
            // exception is rethrown with the field name and the original as inner exception.
            DataProtector.Unprotect(value);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"{fieldName} must be DataProtector ciphertext; plaintext storage is rejected (fail-closed)", ex);
        }
    }

    private FilterDefinition<CarrierConfig> ApplyTenantScope(FilterDefinition<CarrierConfig> filter)
    {
        // A null or empty context tenant matches only the "__no_tenant__" sentinel, never the
        // empty TenantId of platform entries, so a missing context does not widen reads to shared
        // data.
        if (string.IsNullOrEmpty(CurrentTenantId))
            return filter & Builders<CarrierConfig>.Filter.Eq(e => e.TenantId, "__no_tenant__");
        return filter & Builders<CarrierConfig>.Filter.Eq(e => e.TenantId, CurrentTenantId);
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
