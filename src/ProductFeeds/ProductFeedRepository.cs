/*
 * Stores and reads product feed records in the platform database's ProductFeeds collection, with
 * create, update and delete commands and a set of filtered, sorted or aggregated queries.
 * CreateAsync assigns a new id and both timestamps before writing, while UpdateAsync refreshes
 * only UpdatedOnUtc, so the object passed to it must already carry its id and creation time. Many
 * list queries sort by Name and fall back to an empty list when the query result is null. Counts
 * are either computed in the database or built by loading every feed and grouping in memory.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository implementation for managing Product Feed entities in the platform database.
/// </summary>
public class ProductFeedRepository : PlatformDbRepository, IProductFeedRepository
{
    public ProductFeedRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }
    #region Commands

    public async Task<ProductFeed> CreateAsync(ProductFeed channel)
    {
        // Any id already set on the incoming object is overwritten by a fresh one.
        channel.Id = DbObjectId.NewId();
        // The two timestamps come from separate UtcNow reads, so they can differ by a few ticks.
        channel.CreatedOnUtc = DateTime.UtcNow;
        channel.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.ProductFeeds.ReplaceAsync(channel, true);
        return channel;
    }
    public async Task<ProductFeed> UpdateAsync(ProductFeed channel)
    {
        // Id and CreatedOnUtc are written exactly as given, so the caller should pass an object
        // that already holds its stored id.
        channel.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.ProductFeeds.ReplaceAsync(channel, false);
        return channel;
    }
    public async Task<bool> DeleteAsync(DbObjectId channelId)
    {
        var result = await DbCentre.ProductFeeds.Where(p => p.Id == channelId).DeleteAsync();
        // Returns false when no record matched the id, for example when it was already deleted.
        return result.DeletedCount > 0;
    }
    #endregion

    #region Queries
    public async Task<ProductFeed> GetByIdAsync(DbObjectId channelId)
    {
        // Returns null when no feed has this id.
        return await DbCentre.ProductFeeds.Where(p => p.Id == channelId).FirstOrDefaultAsync();
    }
    public async Task<List<ProductFeed>> GetAllAsync()
    {
        return await DbCentre.ProductFeeds.OrderBy(c => c.Name).ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetByMerchantAsync(DbObjectId merchantId)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.OwnerMerchantId == merchantId)
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetByFeedTypeAsync(ProductFeedType channelType)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.FeedType == channelType)
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetActiveChannelsAsync()
    {
        // A feed counts as active only when the IsActive flag is set and Status equals Active;
        // either condition alone is not enough. GetActiveChannelsCountAsync applies the same
        // filter.
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive && c.Status == ProductFeedStatus.Active)
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<ProductFeed> GetByMerchantAndTypeAsync(DbObjectId merchantId, ProductFeedType channelType)
    {
        // If several feeds share this merchant and type, whichever the database returns first is
        // used, since no sort is applied; null if none match.
        return await DbCentre.ProductFeeds
            .Where(c => c.OwnerMerchantId == merchantId && c.FeedType == channelType)
            .FirstOrDefaultAsync();
    }
    public async Task<List<ProductFeed>> GetChannelsByStatusAsync(ProductFeedStatus status)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.Status == status)
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetChannelsBySupportedFeaturesAsync(List<string> requiredFeatures)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> SearchChannelsAsync(string searchTerm)
    {
        // A null, empty or whitespace term returns every feed through GetAllAsync instead of
        // filtering.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return await GetAllAsync();

        // A feed matches when the term appears in either its Name or its Description.
        return await DbCentre.ProductFeeds
            .Where(c => c.Name.Contains(searchTerm) || c.Description.Contains(searchTerm))
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    /// <summary>
    /// Under C# overload rules, a call with only a search term binds to the one-parameter overload,
    /// so this one is reached only when a merchant id is passed or named.
    /// </summary>
    public async Task<List<ProductFeed>> SearchChannelsAsync(string searchTerm, DbObjectId? merchantId = null)
    {
        IMongoQuery<ProductFeed> query = DbCentre.ProductFeeds;

        // Filters are applied independently, so a blank term with a merchant id returns all of
        // that merchant's feeds, and a blank term with no merchant returns every feed.
        if (!string.IsNullOrWhiteSpace(searchTerm))
            query = query.Where(c =>
                c.Name.Contains(searchTerm) || c.Description.Contains(searchTerm));

        if (merchantId.HasValue)
            query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

        return await query.OrderBy(c => c.Name).ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetChannelsByApiVersionAsync(string apiVersion)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetChannelsRequiringAuthAsync()
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetChannelsByMarketAsync(string marketCode)
    {
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<Dictionary<ProductFeedStatus, int>> GetChannelCountByStatusAsync()
    {
        // Loads every feed into memory and groups there, so statuses with no feeds get no key. For
        // example, two feeds in one status and one in another give two entries with counts 2 and
        // 1.
        var channels = await DbCentre.ProductFeeds.ToListAsync() ?? new List<ProductFeed>();
        return channels
            .GroupBy(c => c.Status)
            .ToDictionary(g => g.Key, g => g.Count());
    }
    /// <summary>
    /// Returns at most limit active feeds, newest first.
    /// </summary>
    public async Task<List<ProductFeed>> GetPopularChannelsAsync(int limit = 10)
    {
        // Creation date is used as a proxy for popularity
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive)
            .OrderByDescending(c => c.CreatedOnUtc)
            .Take(limit)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetRecentChannelsAsync(int days = 30, int limit = 10)
    {
        // With days = 30, the cutoff is 30 days before the current UTC time. Feeds created at or
        // after it are returned newest first, at most limit of them, and inactive feeds are
        // included.
        var cutoffDate = DateTime.UtcNow.AddDays(-days);
        return await DbCentre.ProductFeeds
            .Where(c => c.CreatedOnUtc >= cutoffDate)
            .OrderByDescending(c => c.CreatedOnUtc)
            .Take(limit)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<bool> ExistsByNameAsync(string name)
    {
        // Matches the whole name exactly, not a substring.
        return await DbCentre.ProductFeeds.Where(c => c.Name == name).AnyAsync();
    }
    public async Task<bool> ExistsByFeedTypeAsync(ProductFeedType channelType)
    {
        return await DbCentre.ProductFeeds.Where(c => c.FeedType == channelType).AnyAsync();
    }
    public async Task<List<ProductFeed>> GetBillableChannelsAsync()
    {
        // Both the feed and its BillingConfig must be active.
        return await DbCentre.ProductFeeds
            .Where(c => c.IsActive && c.BillingConfig.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<List<ProductFeed>> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null)
    {
        // Starts from feeds that are both flagged active and in Active status. UpdatedOnUtc serves
        // as the last-sync time here.
        var query = DbCentre.ProductFeeds
            .Where(c => c.IsActive && c.Status == ProductFeedStatus.Active);

        // With no date given, every such feed is returned. Otherwise only those last updated
        // strictly before it are returned, and the oldest updates come first.
        if (lastSyncBefore.HasValue)
            query = query.Where(c => c.UpdatedOnUtc < lastSyncBefore.Value);

        return await query.OrderBy(c => c.UpdatedOnUtc).ToListAsync() ?? new List<ProductFeed>();
    }
    public async Task<long> GetTotalChannelsCountAsync()
    {
        // Counted in the database without loading documents.
        return await DbCentre.ProductFeeds.CountAsync();
    }
    public async Task<long> GetActiveChannelsCountAsync()
    {
        return await DbCentre.ProductFeeds.Where(c => c.IsActive && c.Status == ProductFeedStatus.Active).CountAsync();
    }
    public async Task<Dictionary<ProductFeedType, int>> GetFeedTypeDistributionAsync()
    {
        // Uses the same in-memory grouping as the status counts, keyed by FeedType, so feed types
        // with no feeds are absent.
        var channels = await DbCentre.ProductFeeds.ToListAsync() ?? new List<ProductFeed>();
        return channels
            .GroupBy(c => c.FeedType)
            .ToDictionary(g => g.Key, g => g.Count());
    }
    public async Task<Dictionary<ProductFeedStatus, int>> GetChannelStatusDistributionAsync()
    {
        var channels = await DbCentre.ProductFeeds.ToListAsync() ?? new List<ProductFeed>();
        return channels
            .GroupBy(c => c.Status)
            .ToDictionary(g => g.Key, g => g.Count());
    }
    #endregion
}
