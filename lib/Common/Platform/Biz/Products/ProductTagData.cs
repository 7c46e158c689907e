using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What a product tag (a Tag&lt;ProductTagData&gt;) adds: the product it is attached to.</summary>
[DbCollection("product_tags")]
public class ProductTagData
{
    public DbObjectId? OwnerEntityId { get; set; }
}

public class ProductTagQuery : EntityQuery
{
    public DbObjectId? ProductId { get; set; }

    public string? NameKeywords { get; set; }
}
