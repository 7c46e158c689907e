namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>
/// A price of a product or of one of its variants, for one purpose, in force from ValidFromUtc to
/// ValidUntilUtc (a missing bound is open).
/// </summary>
public class Price
{
    public DbObjectId Id { get; set; }

    public DbObjectId? ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public PricePurpose PricePurpose { get; set; }

    public decimal Amount { get; set; }

    public DateTime? ValidFromUtc { get; set; }

    public DateTime? ValidUntilUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum PricePurpose
{
    Retail,
    Sale,
    Wholesale
}

public class PriceQuery : EntityQuery
{
    /// <summary>The product whose prices are asked for; null asks for every product's.</summary>
    public DbObjectId? ProductId { get; set; }
}

public class PriceCollection : EntityCollection<Price>
{
}
