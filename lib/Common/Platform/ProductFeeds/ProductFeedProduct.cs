namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A merchant's product as published on a product feed.</summary>
public class ProductFeedProduct
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId ProductFeedId { get; set; }

    /// <summary>The source product.</summary>
    public DbObjectId ProductId { get; set; }

    /// <summary>The product's id on the platform.</summary>
    public string? PlatformProductId { get; set; }

    public string? ProductName { get; set; }

    public string? ProductSku { get; set; }

    public ProductFeedProductStatus Status { get; set; }

    public DateTime? LastStatusChangeUtc { get; set; }

    public int ErrorCount { get; set; }

    public DateTime? LastErrorUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum ProductFeedProductStatus
{
    Created,
    Active,
    Inactive,
    Error
}
