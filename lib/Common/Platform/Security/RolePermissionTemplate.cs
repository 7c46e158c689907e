namespace TorroZo.Common.Platform.Security;

/// <summary>The permissions that a platform role starts with.</summary>
public class RolePermissionTemplate
{
    public DbObjectId Id { get; set; }

    public PlatformRole Role { get; set; }

    public List<DbObjectId> PermissionIds { get; set; } = new();

    public bool IsActive { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? ModifiedOnUtc { get; set; }

    public DbObjectId? ModifiedBy { get; set; }
}

/// <summary>The roles a person can hold on the platform.</summary>
public enum PlatformRole
{
    Staff,
    Support,
    Admin,
    SuperAdmin
}
