/*
 * A merchant's lead-scoring rule in one of four score categories, with an on/off flag, a priority,
 * and creation and update times.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A rule that scores leads; rules apply in ascending Priority.</summary>
public class LeadScoringRule
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public ScoreCategory Category { get; set; }

    public bool IsActive { get; set; }

    public int Priority { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum ScoreCategory
{
    Demographic,
    Behavioral,
    Engagement,
    Firmographic
}
