namespace TorroZo.Common.Platform.Security;

/// <summary>A permission that roles and staff can be granted, known by its unique Code.</summary>
public class Permission
{
    public DbObjectId Id { get; set; }

    public string Code { get; set; } = "";

    public string? Name { get; set; }

    public string? Category { get; set; }

    public string? Module { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; }

    /// <summary>A protected permission cannot be deleted (nor can one at System level or above).</summary>
    public bool IsSystemProtected { get; set; }

    public PermissionProtectionLevel ProtectionLevel { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>How far a permission is protected from deletion, in rising order.</summary>
public enum PermissionProtectionLevel
{
    None,
    System,
    Critical
}
