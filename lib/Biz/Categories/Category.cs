namespace TorroZo.Biz.Categories;

/// <summary>A product category, kept in "categories"; ParentId points at the parent category.</summary>
public class Category
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    public DbObjectId? ParentId { get; set; }

    public string? Region { get; set; }
}
