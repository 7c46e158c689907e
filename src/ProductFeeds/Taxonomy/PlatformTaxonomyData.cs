using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds.Taxonomy;

/// <summary>
/// Platform-specific taxonomy storage in MongoDB with dynamic versioning
/// </summary>
[DbCollection("platform_taxonomies")]
public class PlatformTaxonomyData : BaseEntity
{
    /// <summary>
    /// Platform identifier (adModeler, squaredUp, connexity, etc.)
    /// </summary>
    public ProductFeedType Platform { get; set; }

    /// <summary>
    /// Taxonomy version (e.g., "v2023-10-07", "2.0", "latest")
    /// </summary>
    public string TaxonomyVersion { get; set; } = string.Empty;

    /// <summary>
    /// Source URL for taxonomy data
    /// </summary>
    public string TaxonomySourceUrl { get; set; } = string.Empty;

    /// <summary>
    /// Last update timestamp
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; }

    /// <summary>
    /// Hierarchical category data for fast lookup
    /// </summary>
    public List<PlatformCategoryData> Categories { get; set; } = new();

    /// <summary>
    /// Category distribution by level (for optimization)
    /// </summary>
    public Dictionary<string, int> CategoryStats { get; set; } = new();

    /// <summary>
    /// Search keywords for semantic matching
    /// </summary>
    public List<string> SearchKeywords { get; set; } = new();

    /// <summary>
    /// Created timestamp
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    public PlatformTaxonomyData()
    {
    }
}

/// <summary>
/// Individual category data for fast lookup
/// </summary>
public class PlatformCategoryData
{
    /// <summary>
    /// CategoryId is what ParentCategoryId on another entry refers to, so the two must use the same
    /// identifier scheme within one taxonomy.
    /// </summary>
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Full path of the category in the platform's hierarchy, stored alongside the flat entry so no
    /// parent walk is needed to build it.
    /// </summary>
    public string CategoryPath { get; set; } = string.Empty;
    /// <summary>
    /// Null marks a top-level category; the list is flat and hierarchy is rebuilt only through
    /// these parent links.
    /// </summary>
    public string? ParentCategoryId { get; set; }
    public int Level { get; set; }
    public bool IsLeafCategory { get; set; }
    /// <summary>
    /// Defaults to true, so a category accepts products unless the import explicitly sets
    /// otherwise, independent of IsLeafCategory.
    /// </summary>
    public bool AcceptsProducts { get; set; } = true;
    
    public List<string> RequiredAttributes { get; set; } = new();
    public List<string> OptionalAttributes { get; set; } = new();
    
    /// <summary>
    /// Values are untyped objects, so what comes back after a database round trip depends on how
    /// the driver maps each stored value.
    /// </summary>
    public Dictionary<string, object> PlatformSpecificData { get; set; } = new();
    
    /// <summary>
    /// Search terms for semantic matching
    /// </summary>
    public List<string> SearchTerms { get; set; } = new();
    
    /// <summary>
    /// Kept separate from SearchTerms so alternative names can be matched without being treated as
    /// the platform's own terms.
    /// </summary>
    public List<string> Synonyms { get; set; } = new();
    
    /// <summary>
    /// Semantic similarity scores for related categories
    /// </summary>
    public Dictionary<string, double> SemanticScores { get; set; } = new();
}
