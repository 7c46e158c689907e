/*
 * Holds a request to upgrade or downgrade a subscription, its progress and when it was asked for
 * and takes effect.
 */
namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A request to move a subscription to another plan; downgrades wait for ScheduledEffectiveDateUtc.</summary>
public class SubscriptionChangeRequest
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId SubscriptionId { get; set; }

    /// <summary>
    /// A new request defaults to Upgrade and Pending, the zero members of both enums.
    /// </summary>
    public SubscriptionChangeType ChangeType { get; set; }

    public SubscriptionChangeStatus Status { get; set; }

    public DateTime? ScheduledEffectiveDateUtc { get; set; }

    public DateTime RequestedOnUtc { get; set; }
}

public enum SubscriptionChangeType
{
    Upgrade,
    Downgrade
}

public enum SubscriptionChangeStatus
{
    Pending,
    Completed,
    Cancelled,
    Failed
}
