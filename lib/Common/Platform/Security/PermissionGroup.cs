namespace TorroZo.Common.Platform.Security;

/// <summary>A named group of permissions, known by its unique Code.</summary>
public class PermissionGroup
{
    public DbObjectId Id { get; set; }

    public string Code { get; set; } = "";

    public string? Name { get; set; }

    public List<DbObjectId>? PermissionIds { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? ModifiedOnUtc { get; set; }
}
