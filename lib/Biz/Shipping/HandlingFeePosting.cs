namespace TorroZo.Biz.Shipping;

/// <summary>A handling fee posted once for a tenant, event type and subject; reversed in place.</summary>
public class HandlingFeePosting
{
    public DbObjectId Id { get; set; }

    public string TenantId { get; set; } = "";

    public HandlingFeeEventType EventType { get; set; }

    public string SubjectId { get; set; } = "";

    public bool Reversed { get; set; }

    public DateTime? ReversedAt { get; set; }
}

public enum HandlingFeeEventType
{
    Shipment,
    Return
}
