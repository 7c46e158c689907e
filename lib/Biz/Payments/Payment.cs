/*
 * Models one order payment, with its amount, region and PaymentStatus, as stored in its own
 * collection.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Payments;

/// <summary>The payment of an order (the payments domain; TorroZo.Biz.Finance.Payment pays invoices).</summary>
[DbCollection("payments_domain")]
public class Payment
{
    public DbObjectId Id { get; set; }

    /// <summary>
    /// The order and customer are held as strings here, while Id is a DbObjectId.
    /// </summary>
    public string? OrderId { get; set; }

    public string? CustomerId { get; set; }

    public decimal Amount { get; set; }

    public PaymentStatus Status { get; set; }

    public string? Region { get; set; }

    public DateTime? UpdatedAt { get; set; }
}

public enum PaymentStatus
{
    Pending,
    Completed,
    Failed,
    Refunded
}
