/*
 * Links one contact to an account at Google, Facebook, Microsoft or Apple through the provider's
 * own user id. It holds the provider's access and refresh tokens and their expiry, and an active
 * flag. It also records when the link was made and when it was last used.
 */
namespace TorroZo.Common.Platform.Accounts;

/// <summary>A contact's sign-in link to an outside identity provider.</summary>
public class SocialIdentity
{
    public DbObjectId Id { get; set; }

    public DbObjectId ContactId { get; set; }

    public SocialProvider Provider { get; set; }

    public string? ProviderUserId { get; set; }

    public string? Email { get; set; }

    public bool IsActive { get; set; }

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    public DateTime? TokenExpiresUtc { get; set; }

    public DateTime LinkedOnUtc { get; set; }

    public DateTime LastUsedUtc { get; set; }
}

public enum SocialProvider
{
    Google,
    Facebook,
    Microsoft,
    Apple
}
