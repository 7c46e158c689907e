using TorroZo.Enums;

namespace TorroZo.Biz.Products;

/// <summary>
/// A merchant's product, kept in "products". The one class for these documents: the catalog's
/// sets and queries (TorroZo.Common.Platform.Biz.Products) read the same fields.
/// </summary>
public class Product
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public DbObjectId? CategoryId { get; set; }

    /// <summary>The owner's id in string form, as the performance queries compare it.</summary>
    public string? OwnerMerchantId { get; set; }

    public RecordStatus Status { get; set; }

    public string? Region { get; set; }

    public decimal? StockUnitPrice { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}
