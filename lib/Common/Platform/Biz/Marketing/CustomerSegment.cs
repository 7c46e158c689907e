/*
 * A merchant's named customer segment. It has an active flag, tags and a stored CustomerCount, and
 * records who created it and who last changed it. LastRefreshedOnUtc is nullable, so a segment can
 * exist with no refresh recorded.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A named group of a merchant's customers; a dynamic one is recounted at its RefreshFrequency.</summary>
public class CustomerSegment
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public bool IsDynamic { get; set; }

    public SegmentRefreshFrequency RefreshFrequency { get; set; }

    public List<string>? Tags { get; set; }

    public int CustomerCount { get; set; }

    public DateTime? LastRefreshedOnUtc { get; set; }

    public DbObjectId CreatedBy { get; set; }

    public DbObjectId UpdatedBy { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>
/// A list of segments that also carries the count of all matches, so a caller can page through
/// them.
/// </summary>
public class CustomerSegmentCollection : EntityCollection<CustomerSegment>
{
}

public enum SegmentRefreshFrequency
{
    Manual,
    Hourly,
    Daily,
    Weekly
}
