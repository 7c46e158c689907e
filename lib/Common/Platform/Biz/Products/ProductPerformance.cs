using MongoDB.Bson.Serialization.Attributes;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>
/// A product's sales figures, in all and by sales channel and website (keyed by their ids in string
/// form). Queries that join the product bring it back beside these fields, where it is ignored.
/// </summary>
[BsonIgnoreExtraElements]
public class ProductPerformance
{
    public DbObjectId Id { get; set; }

    public DbObjectId ProductId { get; set; }

    public int SalesCount { get; set; }

    public decimal SalesTotal { get; set; }

    public Dictionary<string, SalesPerformance>? SalesChannelPerformances { get; set; }

    public Dictionary<string, SalesPerformance>? WebsitePerformances { get; set; }
}

/// <summary>The sales figures of a product in one sales channel or website.</summary>
public class SalesPerformance
{
    public int SalesCount { get; set; }

    public decimal SalesTotal { get; set; }
}

public class ProductPerformanceCollection : EntityCollection<ProductPerformance>
{
}
