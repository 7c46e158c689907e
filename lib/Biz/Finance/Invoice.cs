/*
 * An invoice kept in "invoices": the customer it bills, its amount, and a status of draft, sent,
 * paid, overdue or cancelled.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Finance;

/// <summary>An invoice to a customer.</summary>
[DbCollection("invoices")]
public class Invoice
{
    public DbObjectId Id { get; set; }

    public DbObjectId CustomerId { get; set; }

    public InvoiceStatus Status { get; set; }

    public decimal Amount { get; set; }
}

public enum InvoiceStatus
{
    Draft,
    Sent,
    Paid,
    Overdue,
    Cancelled
}
