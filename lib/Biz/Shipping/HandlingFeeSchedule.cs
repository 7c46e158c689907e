namespace TorroZo.Biz.Shipping;

/// <summary>One version of a tenant's handling-fee schedule.</summary>
public class HandlingFeeSchedule
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public int Version { get; set; }

    public bool IsActive { get; set; }
}
