using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Search;

/// <summary>A query that trended in a merchant's store over a period, with its score.</summary>
[DbCollection("trending_searches")]
public class TrendingSearch
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Query { get; set; } = string.Empty;

    public string? NormalizedQuery { get; set; }

    public int SearchCount { get; set; }

    public int UniqueSearchers { get; set; }

    public decimal ClickThroughRate { get; set; }

    public decimal TrendingScore { get; set; }

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
