namespace TorroZo.Common.Security;

/// <summary>
/// Who the current request acts for: the library's caller (a service) hands it in, and the
/// tenant-scoped repositories filter by its TenantId. A null or empty TenantId means no tenant.
/// </summary>
public interface ITenantContext
{
    string? TenantId { get; }

    string? UserId { get; }

    IReadOnlyList<string>? Roles { get; }

    bool IsValid { get; }
}
