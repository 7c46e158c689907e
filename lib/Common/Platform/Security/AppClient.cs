namespace TorroZo.Common.Platform.Security;

/// <summary>
/// An application that calls the platform's API: its client id, the hash of its secret, its
/// public API key, and what it may do. OwnerMerchantId is stored as the merchant id's string.
/// </summary>
public class AppClient
{
    public DbObjectId Id { get; set; }

    public string ClientId { get; set; } = "";

    /// <summary>Base64 of the secret's SHA-256; the secret itself is never stored.</summary>
    public string ClientSecretHash { get; set; } = "";

    public string? Name { get; set; }

    public string? Description { get; set; }

    public AppClientType ClientType { get; set; }

    public List<string>? GrantTypes { get; set; }

    public List<string>? Scopes { get; set; }

    public List<string>? RedirectUris { get; set; }

    public int AccessTokenLifetimeSeconds { get; set; }

    public int RefreshTokenLifetimeSeconds { get; set; }

    public int RateLimitPerSecond { get; set; }

    public string? PublicApiKey { get; set; }

    public List<string>? WhitelistedDomains { get; set; }

    public bool EnforceOriginValidation { get; set; }

    public bool RequireApiKey { get; set; }

    public string? OwnerMerchantId { get; set; }

    public DbObjectId? OwnerCustomerId { get; set; }

    public DbObjectId? AssociatedWebsiteId { get; set; }

    public DbObjectId? AssociatedSalesChannelId { get; set; }

    public DbObjectId? CreatedByContactId { get; set; }

    /// <summary>A client is active from its creation until it is deactivated.</summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? LastUsedOnUtc { get; set; }
}

public enum AppClientType
{
    InternalApp,
    MerchantApp,
    CustomerApp,
    ThirdPartyApp
}
