using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Categories;

/// <summary>A category of the catalogue, under its parent (none for a top category).</summary>
[DbCollection("categories")]
public class Category
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public DbObjectId? ParentId { get; set; }

    public string? Region { get; set; }
}
