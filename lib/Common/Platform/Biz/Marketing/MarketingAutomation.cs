/*
 * A merchant's automation flow. Its status is Draft, Active, Paused or Archived, and its trigger
 * is a kind such as Welcome, AbandonedCart or WinBack. It also has optional tags and creation and
 * update times.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's automated marketing flow, started by its TriggerType.</summary>
public class MarketingAutomation
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public AutomationStatus Status { get; set; }

    public AutomationType TriggerType { get; set; }

    /// <summary>
    /// Tags has no default, so readers must allow for null.
    /// </summary>
    public List<string>? Tags { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum AutomationStatus
{
    Draft,
    Active,
    Paused,
    Archived
}

public enum AutomationType
{
    Welcome,
    AbandonedCart,
    PostPurchase,
    Birthday,
    WinBack
}
