namespace TorroZo.Common.Platform.Security;

/// <summary>
/// Lets a staff member act as a merchant, at an access level, within an optional time window
/// (ValidFromUtc inclusive, ValidUntilUtc exclusive).
/// </summary>
public class StaffImpersonationPermission
{
    public DbObjectId Id { get; set; }

    public DbObjectId StaffContactId { get; set; }

    public DbObjectId TargetMerchantId { get; set; }

    public StaffImpersonationAccessLevel AccessLevel { get; set; }

    public DbObjectId? GrantedByContactId { get; set; }

    public DateTime GrantedOnUtc { get; set; }

    public string? Reason { get; set; }

    public DateTime? ValidFromUtc { get; set; }

    public DateTime? ValidUntilUtc { get; set; }

    /// <summary>When set, the one contact of the merchant that may be impersonated.</summary>
    public DbObjectId? AllowedTargetContactId { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime ModifiedOnUtc { get; set; }
}

public enum StaffImpersonationAccessLevel
{
    ReadOnly,
    Support,
    Full
}
