/*
 * Holds one category's sales count and total, one item of a ProductCategoryPerformanceCollection.
 */
using TorroZo.Biz.Categories;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>The sales figures of one category's products.</summary>
public class ProductCategoryPerformance
{
    public DbObjectId Id { get; set; }

    /// <summary>
    /// Defaults to a new empty Category rather than null.
    /// </summary>
    public Category Category { get; set; } = new();

    public int SalesCount { get; set; }

    public decimal SalesTotal { get; set; }
}

public class ProductCategoryPerformanceCollection : EntityCollection<ProductCategoryPerformance>
{
}
