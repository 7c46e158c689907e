namespace TorroZo.Common.Platform.Security;

/// <summary>One change to a contact's permissions: who made it, and what was granted or revoked.</summary>
public class PermissionAuditLog
{
    public DbObjectId Id { get; set; }

    /// <summary>The contact whose permissions changed.</summary>
    public DbObjectId ContactId { get; set; }

    public DbObjectId PerformedBy { get; set; }

    public DbObjectId MerchantId { get; set; }

    public PermissionAuditAction Action { get; set; }

    public List<DbObjectId>? GrantedPermissionIds { get; set; }

    public List<DbObjectId>? RevokedPermissionIds { get; set; }

    public string? Reason { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public enum PermissionAuditAction
{
    PermissionsGranted,
    PermissionsRevoked,
    RoleAssigned,
    RoleRemoved
}
