/*
 * Stores and reads versioned product-feed platform taxonomies in a MongoDB collection, translating
 * between the domain taxonomy and category types and their stored data forms. Reads select
 * documents by platform and sort by LastUpdatedUtc descending, so the newest entry is the one most
 * recently updated, not the one with the highest version. Saving first ensures the collection's
 * indexes, then maps the taxonomy and either replaces the stored document with the same platform
 * and version or inserts a new one. Each public method logs a failure and rethrows the original
 * exception, so callers still see it.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds.Taxonomy;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds;

public class PlatformTaxonomyRepository : PlatformDbRepository, IPlatformTaxonomyRepository
{
    private ILogger<PlatformTaxonomyRepository> logger;

    public PlatformTaxonomyRepository(
        PlatformDb dbCentre, 
        IAppConfig appConfig, 
        ILogger<PlatformTaxonomyRepository> logger) : base(dbCentre, appConfig)
    {
       this.logger = logger;
    }

    /// <summary>
    /// Returns the stored taxonomy with the greatest LastUpdatedUtc for the platform, or null when
    /// the platform has none. A taxonomy saved later but carrying an older LastUpdatedUtc than
    /// another stored one is not the one returned.
    /// </summary>
    public async Task<ProductFeedPlatformTaxonomy?> GetLatestTaxonomyAsync(ProductFeedType platform)
    {
        try
        {
            var taxonomyData = await DbCentre.PlatformTaxonomies
                .Where(t => t.Platform == platform)
                .OrderByDescending(t => t.LastUpdatedUtc)
                .FirstOrDefaultAsync();

            if (taxonomyData == null)
            {
                logger.LogDebug("No taxonomy found for platform: {Platform}", platform);
                return null;
            }

            return MapToProductFeedTaxonomy(taxonomyData);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting latest taxonomy for platform: {Platform}", platform);
            // A bare throw rethrows the same exception with its stack trace intact after logging.
            throw;
        }
    }

    public async Task SaveTaxonomyAsync(ProductFeedPlatformTaxonomy taxonomy)
    {
        try
        {
            // Runs on every save, before the lookup, so a new collection has its indexes before
            // its first write; the platform-and-version index serves the query just below.
            await EnsureIndexesAsync();
            var taxonomyData = MapFromProductFeedTaxonomy(taxonomy);
            
            // Check if taxonomy exists and update or insert
            var existing = await DbCentre.PlatformTaxonomies
                .Where(t => t.Platform == taxonomy.Platform && t.TaxonomyVersion == taxonomy.TaxonomyVersion)
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                // The fresh id made by the mapper is overwritten with the stored document's id, so
                // the replace targets that document instead of adding a second one for the same
                // platform and version; another version is inserted, so the history is kept.
                taxonomyData.Id = existing.Id;
                await DbCentre.PlatformTaxonomies.ReplaceAsync(taxonomyData, false);
            }
            else
            {
                await DbCentre.PlatformTaxonomies.InsertAsync(taxonomyData);
            }

            // The count comes from the input taxonomy, not the stored document. The mapper above
            // enumerates Categories, so a null list fails with an ArgumentNullException before
            // this line.
            logger.LogInformation("Saved taxonomy for platform {Platform} with {Count} categories", 
                taxonomy.Platform, taxonomy.Categories.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving taxonomy for platform: {Platform}", taxonomy.Platform);
            throw;
        }
    }

    /// <summary>
    /// The limit caps how many documents come back, newest first: with 25 stored for a platform and
    /// the default of 10, only the 10 most recently updated are returned.
    /// </summary>
    public async Task<List<ProductFeedPlatformTaxonomy>> GetTaxonomyHistoryAsync(ProductFeedType platform, int limit = 10)
    {
        try
        {
            var taxonomies = await DbCentre.PlatformTaxonomies
                .Where(t => t.Platform == platform)
                .OrderByDescending(t => t.LastUpdatedUtc)
                .Take(limit)
                .ToListAsync();

            // Each document is converted with the same mapper as the single read; a platform with
            // nothing stored yields an empty list, not null.
            return taxonomies.Select(MapToProductFeedTaxonomy).ToList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting taxonomy history for platform: {Platform}", platform);
            throw;
        }
    }

    /// <summary>
    /// Creates the indexes that DbSchema names, on its fields; an index already there is kept.
    /// </summary>
    private async Task EnsureIndexesAsync()
    {
        var keys = Builders<PlatformTaxonomyData>.IndexKeys;
        await DbCentre.GetCollection<PlatformTaxonomyData>(DbSchema.PlatformTaxonomies.Name).Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<PlatformTaxonomyData>(keys.Ascending(DbSchema.PlatformTaxonomies.Fields.Platform),
                new CreateIndexOptions { Name = DbSchema.PlatformTaxonomies.Indexes.PlatformIndex }),
            new CreateIndexModel<PlatformTaxonomyData>(keys.Ascending(DbSchema.PlatformTaxonomies.Fields.Platform)
                    .Ascending(DbSchema.PlatformTaxonomies.Fields.TaxonomyVersion),
                new CreateIndexOptions { Name = DbSchema.PlatformTaxonomies.Indexes.PlatformVersionIndex }),
            new CreateIndexModel<PlatformTaxonomyData>(keys.Text(DbSchema.PlatformTaxonomies.Fields.SearchKeywords),
                new CreateIndexOptions { Name = DbSchema.PlatformTaxonomies.Indexes.SearchKeywordsIndex }),
            new CreateIndexModel<PlatformTaxonomyData>(keys.Descending(DbSchema.PlatformTaxonomies.Fields.LastUpdatedUtc),
                new CreateIndexOptions { Name = DbSchema.PlatformTaxonomies.Indexes.LastUpdatedIndex })
        });
    }

    /// <summary>
    /// Id and CreatedOnUtc are not carried over, so callers see only the platform, version,
    /// timestamps, source URL and categories.
    /// </summary>
    private static ProductFeedPlatformTaxonomy MapToProductFeedTaxonomy(PlatformTaxonomyData data)
    {
        return new ProductFeedPlatformTaxonomy
        {
            Platform = data.Platform,
            TaxonomyVersion = data.TaxonomyVersion,
            LastUpdatedUtc = data.LastUpdatedUtc,
            TaxonomySourceUrl = data.TaxonomySourceUrl,
            Categories = data.Categories.Select(MapToProductFeedCategory).ToList()
        };
    }

    /// <summary>
    /// Each call makes a new id and sets CreatedOnUtc to the current time. When a save replaces a
    /// stored document, only the id is taken from it, so the replacement carries the new
    /// CreatedOnUtc.
    /// </summary>
    private static PlatformTaxonomyData MapFromProductFeedTaxonomy(ProductFeedPlatformTaxonomy taxonomy)
    {
        return new PlatformTaxonomyData
        {
            Id = DbObjectId.NewId(),
            Platform = taxonomy.Platform,
            TaxonomyVersion = taxonomy.TaxonomyVersion,
            LastUpdatedUtc = taxonomy.LastUpdatedUtc,
            TaxonomySourceUrl = taxonomy.TaxonomySourceUrl,
            Categories = taxonomy.Categories.Select(MapFromProductFeedCategory).ToList(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Field-for-field counterpart of MapFromProductFeedCategory, used when reading stored
    /// categories back into the domain type.
    /// </summary>
    private static ProductFeedPlatformCategory MapToProductFeedCategory(PlatformCategoryData data)
    {
        return new ProductFeedPlatformCategory
        {
            CategoryId = data.CategoryId,
            CategoryName = data.CategoryName,
            CategoryPath = data.CategoryPath,
            ParentCategoryId = data.ParentCategoryId,
            Level = data.Level,
            IsLeafCategory = data.IsLeafCategory,
            AcceptsProducts = data.AcceptsProducts,
            RequiredAttributes = data.RequiredAttributes,
            OptionalAttributes = data.OptionalAttributes,
            PlatformSpecificData = data.PlatformSpecificData
        };
    }

    /// <summary>
    /// The cast succeeds only when PlatformSpecificData is actually a Dictionary&lt;string,
    /// object&gt; at run time; any other implementation throws an InvalidCastException during the
    /// save, while a null value passes through as null.
    /// </summary>
    private static PlatformCategoryData MapFromProductFeedCategory(ProductFeedPlatformCategory category)
    {
        return new PlatformCategoryData
        {
            CategoryId = category.CategoryId,
            CategoryName = category.CategoryName,
            CategoryPath = category.CategoryPath,
            ParentCategoryId = category.ParentCategoryId,
            Level = category.Level,
            IsLeafCategory = category.IsLeafCategory,
            AcceptsProducts = category.AcceptsProducts,
            RequiredAttributes = category.RequiredAttributes,
            OptionalAttributes = category.OptionalAttributes,
            PlatformSpecificData = (Dictionary<string, object>)category.PlatformSpecificData
        };
    }
}
