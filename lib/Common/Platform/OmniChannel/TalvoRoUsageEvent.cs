using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// One charged use of a TalvoRo account: what was used, when, its cost, and whether billing has
/// processed it. The Biz repository names its collection "talvoro_usage_events"; the DbCentre set
/// reaches the same one.
/// </summary>
[DbCollection("talvoro_usage_events")]
public class TalvoRoUsageEvent
{
    public DbObjectId Id { get; set; }

    public DbObjectId AccountId { get; set; }

    public DbObjectId MerchantId { get; set; }

    public TalvoRoUsageType UsageType { get; set; }

    public string? EventType { get; set; }

    public string? EventName { get; set; }

    public string? EventDescription { get; set; }

    public string? ServiceName { get; set; }

    public decimal TotalCost { get; set; }

    public decimal Amount { get; set; }

    public bool IsReversed { get; set; }

    public bool IsProcessed { get; set; }

    public DateTime? ProcessedUtc { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime EventTimestamp { get; set; }

    public DateTime CreatedUtc { get; set; }
}

public enum TalvoRoUsageType
{
    ApiCall,
    Storage,
    Messaging
}

public class TalvoRoUsageEventCollection : EntityCollection<TalvoRoUsageEvent>
{
    public TalvoRoUsageEventCollection()
    {
    }

    public TalvoRoUsageEventCollection(IEnumerable<TalvoRoUsageEvent> events)
    {
        AddRange(events);
    }
}
