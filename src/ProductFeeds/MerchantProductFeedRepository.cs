/*
 * Stores and queries merchant product feed records in the platform database's MerchantProductFeeds
 * collection, with methods for create/update/delete, lookups, selection for syncing and billing,
 * and per-merchant statistics. Every method goes through the DbCentre obtained from the
 * PlatformDbRepository base, and no state is kept between calls. List queries fall back to an
 * empty list when the driver yields null. Filtering and ordering run in the query, except the
 * feed-type distribution, which groups records in memory.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds;

public class MerchantProductFeedRepository: PlatformDbRepository, IMerchantProductFeedRepository
{
    public MerchantProductFeedRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    #region Merchant Channel CRUD Operations
    
    /// <summary>
    /// Mutates and returns the caller's instance: any Id already set is replaced with a new one,
    /// and the two timestamps come from separate clock reads, so they can differ slightly. Saving
    /// with upsert lets the replace insert the new document.
    /// </summary>
    public async Task<MerchantProductFeed> CreateAsync(MerchantProductFeed merchantChannel)
    {
        merchantChannel.Id = DbObjectId.NewId();
        merchantChannel.CreatedOnUtc = DateTime.UtcNow;
        merchantChannel.UpdatedOnUtc = DateTime.UtcNow;
        
        await DbCentre.MerchantProductFeeds.ReplaceAsync(merchantChannel, upsert: true);
        return merchantChannel;
    }
    
    public async Task<MerchantProductFeed> UpdateAsync(MerchantProductFeed merchantChannel)
    {
        // Only UpdatedOnUtc is refreshed, so CreatedOnUtc and Id must already be on the instance
        // or the stored values are replaced with whatever it holds.
        merchantChannel.UpdatedOnUtc = DateTime.UtcNow;
        
        await DbCentre.MerchantProductFeeds.ReplaceAsync(merchantChannel);
        return merchantChannel;
    }
    
    public async Task<bool> DeleteAsync(DbObjectId merchantChannelId)
    {
        var deleteResult = await DbCentre.MerchantProductFeeds
            .Where(m => m.Id == merchantChannelId)
            .DeleteAsync();
        
        // Returns false when no document matched, so a missing id is reported rather than thrown.
        return deleteResult.DeletedCount > 0;
    }
    
    #endregion
        
    #region Query Operations
        
    /// <summary>
    /// Yields null when no record has this id.
    /// </summary>
    public async Task<MerchantProductFeed> GetByIdAsync(DbObjectId merchantChannelId)
    {
        return await DbCentre.MerchantProductFeeds
            .Where(m => m.Id == merchantChannelId)
            .FirstOrDefaultAsync();
    }
        
    public async Task<List<MerchantProductFeed>> GetByMerchantAsync(DbObjectId merchantId)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.MerchantId == merchantId)
                   .OrderByDescending(m => m.CreatedOnUtc)
                   .ToListAsync()
               ?? [];
    }
    
    public async Task<List<MerchantProductFeed>> GetByChannelAsync(DbObjectId channelId)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.ProductFeedId == channelId)
                   .OrderByDescending(m => m.CreatedOnUtc)
                   .ToListAsync() ?? [];
    }
    
    /// <summary>
    /// Matches on both merchant and feed id and yields the first match, or null if the merchant has
    /// no record for that feed.
    /// </summary>
    public async Task<MerchantProductFeed> GetByMerchantAndChannelAsync(DbObjectId merchantId, DbObjectId channelId)
    {
        return await DbCentre.MerchantProductFeeds
            .Where(m => m.MerchantId == merchantId && m.ProductFeedId == channelId)
            .FirstOrDefaultAsync();
    }
    
    /// <summary>
    /// Sorted by feed name rather than date so callers get a stable, readable order.
    /// </summary>
    public async Task<List<MerchantProductFeed>> GetActiveSubscriptionsAsync(DbObjectId merchantId)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.MerchantId == merchantId && m.Status == ProductFeedStatus.Linked)
                   .OrderBy(m => m.ProductFeedName)
                   .ToListAsync()
               ?? [];
    }
    
    public async Task<List<MerchantProductFeed>> GetByStatusAsync(ProductFeedStatus status)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.Status == status)
                   .OrderByDescending(m => m.UpdatedOnUtc)
                   .ToListAsync()
               ?? [];
    }
    
    #endregion
        
    #region Sync Operations
        
    /// <summary>
    /// Only Linked feeds are eligible. With a cutoff, feeds never synced (null timestamp) are kept
    /// along with those last synced before it, and ascending order puts the longest-unsynced first.
    /// </summary>
    public async Task<List<MerchantProductFeed>> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null)
    {
        var query = DbCentre.MerchantProductFeeds
            .Where(m => m.Status == ProductFeedStatus.Linked);
            
        if (lastSyncBefore.HasValue)
        {
            query = query.Where(m => m.LastSuccessfulSyncUtc == null || m.LastSuccessfulSyncUtc < lastSyncBefore.Value);
        }
            
        return await query
               .OrderBy(m => m.LastSuccessfulSyncUtc)
               .ToListAsync() ?? [];
    }
        
    /// <summary>
    /// Any feed whose consecutive error count is above zero is included, newest error first.
    /// </summary>
    public async Task<List<MerchantProductFeed>> GetChannelsWithErrorsAsync()
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.ConsecutiveErrorCount > 0)
                   .OrderByDescending(m => m.LastErrorUtc)
                   .ToListAsync()
               ?? [];
    }
        
    #endregion
        
    #region Billing Operations
        
    /// <summary>
    /// Selects Linked feeds that have synced at least one product, grouped by merchant through the
    /// ordering.
    /// </summary>
    public async Task<List<MerchantProductFeed>> GetChannelsForBillingAsync(DateTime billingPeriodEnd)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.Status == ProductFeedStatus.Linked && m.TotalProductsSynced > 0)
                   .OrderBy(m => m.MerchantId)
                   .ToListAsync()
               ?? [];
    }
        
    #endregion
        
    #region Statistics and Analytics
        
    /// <summary>
    /// Loads all the merchant's records and counts them per FeedType, so types with no records have
    /// no key: two feeds of one type and one of another give two entries, 2 and 1.
    /// </summary>
    public async Task<Dictionary<ProductFeedType, int>> GetMerchantChannelDistributionAsync(DbObjectId merchantId)
    {
        var channels = await DbCentre.MerchantProductFeeds
            .Where(m => m.MerchantId == merchantId)
            .ToListAsync() ?? [];
            
        return channels
            .GroupBy(m => m.FeedType)
            .ToDictionary(g => g.Key, g => g.Count());
    }
        
    /// <summary>
    /// Ranks the merchant's Linked feeds by TotalProductsSynced and keeps at most limit of them,
    /// ten by default.
    /// </summary>
    public async Task<List<MerchantProductFeed>> GetTopPerformingChannelsAsync(DbObjectId merchantId, int limit = 10)
    {
        return await DbCentre.MerchantProductFeeds
                   .Where(m => m.MerchantId == merchantId && m.Status == ProductFeedStatus.Linked)
                   .OrderByDescending(m => m.TotalProductsSynced)
                   .Take(limit)
                   .ToListAsync()
               ?? [];
    }
        
    /// <summary>
    /// Both date bounds are inclusive and apply to CreatedOnUtc, while the amount summed is each
    /// record's CurrentMonthUsageCharges.
    /// </summary>
    public async Task<decimal> GetTotalUsageChargesAsync(DbObjectId merchantId, DateTime? fromDate = null, DateTime? toDate = null)
    {
        var query = DbCentre.MerchantProductFeeds
            .Where(m => m.MerchantId == merchantId);
            
        if (fromDate.HasValue)
        {
            query = query.Where(m => m.CreatedOnUtc >= fromDate.Value);
        }
            
        if (toDate.HasValue)
        {
            query = query.Where(m => m.CreatedOnUtc <= toDate.Value);
        }
            
        var channels = await query.ToListAsync();
        // Charges of 2.50, 0 and 1.25 total 3.75. An empty list sums to 0, and a null result also
        // gives 0.
        return channels?.Sum(m => m.CurrentMonthUsageCharges) ?? 0;
    }
        
    #endregion
}
