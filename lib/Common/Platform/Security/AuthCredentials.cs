using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Security;

/// <summary>
/// A contact's sign-in state: verification and reset tokens (stored hashed), the refresh token,
/// lockout counters and the app passwords that let mail clients sign in.
/// </summary>
[DbCollection("auth_credentials")]
public class AuthCredentials
{
    public DbObjectId Id { get; set; }

    public DbObjectId ContactId { get; set; }

    public EntityStatus Status { get; set; }

    public string? EmailVerificationToken { get; set; }

    public DateTime? EmailVerificationExpiresUtc { get; set; }

    public string? PasswordResetToken { get; set; }

    public DateTime? PasswordResetExpiresUtc { get; set; }

    public string? RefreshToken { get; set; }

    public int AccessFailedCount { get; set; }

    public bool LockoutEnabled { get; set; }

    public DateTime? LockoutEndUtc { get; set; }

    public DateTime? LastLoginUtc { get; set; }

    public int LoginCount { get; set; }

    public bool AllowAppPasswordAuth { get; set; }

    /// <summary>Left out of the document while null, so that $addToSet can start the array.</summary>
    [BsonIgnoreIfNull]
    public List<AppPassword>? AppPasswords { get; set; }
}

/// <summary>A password for one service (ServiceType, such as "mail"), kept hashed inside the credentials.</summary>
public class AppPassword
{
    public string? Id { get; set; }

    public string? HashedPassword { get; set; }

    public string? Label { get; set; }

    public string? ServiceType { get; set; }

    public List<string>? AllowedOperations { get; set; }

    public List<string>? AllowedScopes { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? LastUsedAt { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public bool IsActive { get; set; }

    public string? CreatedByIp { get; set; }

    public string? LastUsedIp { get; set; }

    public int UsageCount { get; set; }
}
