/*
 * Records one billing of a subscription: the amount for a period, its outcome, how many attempts
 * were made and when the next retry falls.
 */
namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>One billing of a subscription for a period, with its retries.</summary>
public class SubscriptionBillingRecord
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId SubscriptionId { get; set; }

    public decimal Amount { get; set; }

    public BillingStatus Status { get; set; }

    public DateTime BillingDate { get; set; }

    public DateTime PeriodStartUtc { get; set; }

    public DateTime PeriodEndUtc { get; set; }

    public int AttemptCount { get; set; }

    public DateTime? NextRetryDateUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>
/// Member order fixes the numbers, Pending 0 to Refunded 3.
/// </summary>
public enum BillingStatus
{
    Pending,
    Successful,
    Failed,
    Refunded
}
