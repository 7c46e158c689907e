/*
 * One version of a platform's category taxonomy, holding a flat list of categories; each category
 * can name a parent by ParentCategoryId and carries its Level.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>One version of a platform's category taxonomy.</summary>
public class ProductFeedPlatformTaxonomy
{
    public ProductFeedType Platform { get; set; }

    public string TaxonomyVersion { get; set; } = "";

    public string TaxonomySourceUrl { get; set; } = "";

    public DateTime LastUpdatedUtc { get; set; }

    public List<ProductFeedPlatformCategory> Categories { get; set; } = new();
}

public class ProductFeedPlatformCategory
{
    public string CategoryId { get; set; } = "";

    public string CategoryName { get; set; } = "";

    public string CategoryPath { get; set; } = "";

    public string? ParentCategoryId { get; set; }

    public int Level { get; set; }

    public bool IsLeafCategory { get; set; }

    /// <summary>
    /// Defaults to true, unlike the other flags here, so a category accepts products unless this is
    /// set to false.
    /// </summary>
    public bool AcceptsProducts { get; set; } = true;

    public List<string> RequiredAttributes { get; set; } = new();

    public List<string> OptionalAttributes { get; set; } = new();

    /// <summary>
    /// Typed as IDictionary but starts as an empty Dictionary of objects; values can be of any
    /// type, so readers must cast them.
    /// </summary>
    public IDictionary<string, object> PlatformSpecificData { get; set; } = new Dictionary<string, object>();
}
