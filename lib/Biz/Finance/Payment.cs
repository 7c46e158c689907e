using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Finance;

/// <summary>A payment made against an invoice.</summary>
[DbCollection("payments")]
public class Payment
{
    public DbObjectId Id { get; set; }

    public DbObjectId InvoiceId { get; set; }

    public decimal Amount { get; set; }
}
