namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>A price that applies from a quantity (LowestRange) up; kept in "product_tier_prices".</summary>
public class ProductTierPrice : Price
{
    public int LowestRange { get; set; }

    public EntityStatus Status { get; set; }
}
