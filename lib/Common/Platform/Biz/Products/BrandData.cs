using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What a brand (a Tag&lt;BrandData&gt;) adds: the manufacturer that makes it.</summary>
[DbCollection("brands")]
public class BrandData
{
    public DbObjectId? ManufacturerId { get; set; }
}
