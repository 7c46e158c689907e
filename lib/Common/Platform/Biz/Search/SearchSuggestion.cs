using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Search;

/// <summary>
/// A suggestion offered as a shopper types: one per merchant, normalized text and type. Higher
/// Priority comes first, then the most used.
/// </summary>
[DbCollection("search_suggestions")]
public class SearchSuggestion
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Suggestion { get; set; } = string.Empty;

    public string? NormalizedSuggestion { get; set; }

    public SearchSuggestionType Type { get; set; }

    public bool IsActive { get; set; }

    public int Priority { get; set; }

    public int UseCount { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum SearchSuggestionType
{
    Query,
    Product,
    Category,
    Brand
}
