namespace TorroZo.Common.Security;

/// <summary>A tenant context fixed to one tenant id (null or empty: no tenant), with no user or roles.</summary>
public sealed class StaticTenantContext(string? tenantId) : ITenantContext
{
    public string? TenantId { get; } = tenantId;

    public string? UserId => null;

    public IReadOnlyList<string>? Roles => Array.Empty<string>();

    public bool IsValid => !string.IsNullOrEmpty(TenantId);
}
