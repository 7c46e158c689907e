/*
 * Carries the caller-chosen settings for a new app client; unlike AppClient it has no id, client
 * id, secret hash, API key, active flag or timestamps.
 */
namespace TorroZo.Common.Platform.Security.Requests;

/// <summary>What a new app client is to be; the repository makes its id, secret and API key.</summary>
public class CreateAppClientRequest
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Reads as InternalApp, the enum's first value, when not set.
    /// </summary>
    public AppClientType ClientType { get; set; }

    public List<string>? GrantTypes { get; set; }

    public List<string>? Scopes { get; set; }

    public List<string>? RedirectUris { get; set; }

    /// <summary>
    /// These int settings read as zero when left unset; this class supplies no other defaults.
    /// </summary>
    public int AccessTokenLifetimeSeconds { get; set; }

    public int RefreshTokenLifetimeSeconds { get; set; }

    public int RateLimitPerSecond { get; set; }

    public List<string>? WhitelistedDomains { get; set; }

    public bool EnforceOriginValidation { get; set; }

    public bool RequireApiKey { get; set; }

    /// <summary>
    /// A string, as in AppClient, while the other owner and link ids are DbObjectId values.
    /// </summary>
    public string? OwnerMerchantId { get; set; }

    public DbObjectId? OwnerCustomerId { get; set; }

    public DbObjectId? AssociatedWebsiteId { get; set; }

    public DbObjectId? AssociatedSalesChannelId { get; set; }

    public DbObjectId? CreatedByContactId { get; set; }
}
