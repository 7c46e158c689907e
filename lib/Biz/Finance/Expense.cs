using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Finance;

/// <summary>A business expense, filed under a category.</summary>
[DbCollection("expenses")]
public class Expense
{
    public DbObjectId Id { get; set; }

    public string? Category { get; set; }

    public decimal Amount { get; set; }
}
