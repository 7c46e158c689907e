namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>One use of a promotion by a customer on an order.</summary>
public class PromotionUsage
{
    public DbObjectId Id { get; set; }

    public DbObjectId PromotionId { get; set; }

    public DbObjectId CustomerId { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal OrderTotal { get; set; }

    public DateTime UsedAt { get; set; }
}
