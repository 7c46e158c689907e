/*
 * Holds string constants for the taxonomy collection name, its document field names and its index
 * names, so data access and index setup share one spelling.
 */
namespace TorroZo.Data.Platform.ProductFeeds.Taxonomy;

public static class DbSchema
{
    public static class PlatformTaxonomies
    {
        public const string Name = "platform_taxonomies";

        public static class Fields
        {
            /// <summary>
            /// Field names are PascalCase while the collection and index names are lowercase, so
            /// each constant must match the stored spelling exactly.
            /// </summary>
            public const string Platform = "Platform";
            public const string TaxonomyVersion = "TaxonomyVersion";
            public const string LastUpdatedUtc = "LastUpdatedUtc";
            public const string Categories = "Categories";
            public const string CategoryStats = "CategoryStats";
            public const string SearchKeywords = "SearchKeywords";
        }

        public static class Indexes
        {
            /// <summary>
            /// These strings are index names only, so renaming one stops it matching an index
            /// already created under the old name.
            /// </summary>
            public const string PlatformIndex = "platform_1";
            public const string PlatformVersionIndex = "platform_1_taxonomyversion_1";
            public const string SearchKeywordsIndex = "searchkeywords_text";
            public const string LastUpdatedIndex = "lastupdatedutc_-1";
        }
    }
}
