using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Products;

/// <summary>A product of the catalogue, filed under a category.</summary>
[DbCollection("products")]
public class Product
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public DbObjectId? CategoryId { get; set; }

    public EntityStatus Status { get; set; }

    public string? Region { get; set; }
}
