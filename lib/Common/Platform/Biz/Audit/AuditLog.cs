using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Audit;

/// <summary>One recorded event: who did what to which resource, when, and whether it succeeded.</summary>
[DbCollection("audit_logs")]
public class AuditLog
{
    public DbObjectId Id { get; set; }

    public string? Region { get; set; }

    public string? EventCategory { get; set; }

    public string? EventType { get; set; }

    public string? ResourceType { get; set; }

    public string? ResourceId { get; set; }

    public string? UserId { get; set; }

    public DateTime RecordedAt { get; set; }

    public bool Success { get; set; }
}
