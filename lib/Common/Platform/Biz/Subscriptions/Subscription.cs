/*
 * Describes a customer's recurring subscription to one product: its status, how often and how much
 * it bills, and its next billing and trial end dates.
 */
namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A customer's subscription to a merchant's product, billed every BillingPeriod.</summary>
public class Subscription
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string SubscriptionNumber { get; set; } = string.Empty;

    public DbObjectId CustomerId { get; set; }

    public DbObjectId ProductId { get; set; }

    public SubscriptionStatus Status { get; set; }

    public BillingCyclePeriod BillingPeriod { get; set; }

    public decimal RecurringAmount { get; set; }

    public DateTime? NextBillingDateUtc { get; set; }

    public DateTime? TrialEndUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>
/// Member order fixes each status's number, Pending 0 through Expired 6, so new members belong at
/// the end.
/// </summary>
public enum SubscriptionStatus
{
    Pending,
    Trialing,
    Active,
    PastDue,
    Paused,
    Cancelled,
    Expired
}

public enum BillingCyclePeriod
{
    Weekly,
    Monthly,
    Quarterly,
    Yearly
}
