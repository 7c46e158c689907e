using MongoDB.Driver;
using TorroZo;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds;

/// <summary>
/// Repository implementation for ProductFeedSync operations with enterprise-grade capabilities
/// Handles tracking and management of product syncs to product feed channels (Google, Facebook, Bing, etc.)
/// Supports high-volume sync operations, retry logic, and comprehensive reporting
/// </summary>
public class ProductChannelSyncRepository(
    PlatformDb dbCentre,
    IAppConfig appConfig
) : PlatformDbRepository(dbCentre, appConfig), IProductFeedSyncRepository
{
    #region CRUD Operations

    /// <summary>
    /// Creates a new product sync tracking record
    /// </summary>
    public async Task<ProductFeedSync?> CreateAsync(ProductFeedSync sync)
    {
        // Any Id already on the object is replaced, so passing a stored record creates a second
        // copy rather than updating it.
        sync.Id = DbObjectId.NewId();
        sync.CreatedOnUtc = DateTime.UtcNow;
        sync.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.ProductFeedSyncs.ReplaceAsync(sync, true);
        return sync;
    }

    /// <summary>
    /// Updates an existing sync tracking record  
    /// </summary>
    public async Task<ProductFeedSync?> UpdateAsync(ProductFeedSync sync)
    {
        // The caller's object is changed even if the write fails.
        sync.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.ProductFeedSyncs.ReplaceAsync(sync, false);
        return sync;
    }

    /// <summary>
    /// Deletes a sync record by its unique identifier
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId syncId)
    {
        var result = await DbCentre.ProductFeedSyncs
                                   .Where(s => s.Id == syncId)
                                   .DeleteAsync();
        // Returns false when no record matched the Id.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Gets a sync record by its unique identifier
    /// </summary>
    public async Task<ProductFeedSync?> GetByIdAsync(DbObjectId syncId)
    {
        return await DbCentre.ProductFeedSyncs
                             .Where(s => s.Id == syncId)
                             .FirstOrDefaultAsync();
    }

    #endregion

    #region Query Operations

    /// <summary>
    /// Gets all syncs for a specific merchant
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByMerchantAsync(DbObjectId merchantId)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.MerchantId == merchantId)
                                    .OrderByDescending(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        // Guards against a null result so callers always receive a list.
        return results ?? [];
    }

    /// <summary>
    /// Gets all syncs for a specific product feed
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByChannelAsync(DbObjectId channelId)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.ProductFeedId == channelId)
                                    .OrderByDescending(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets sync records for a specific product across all feeds
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByProductAsync(DbObjectId productId)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.ProductId == productId)
                                    .OrderByDescending(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets the sync record for a specific product-channel combination
    /// </summary>
    public async Task<ProductFeedSync?> GetByProductAndChannelAsync(DbObjectId productId, DbObjectId channelId)
    {
        // Only the first match is returned. If several records share this product and feed, which
        // one comes back is not defined.
        return await DbCentre.ProductFeedSyncs
                             .Where(s => s.ProductId == productId && s.ProductFeedId == channelId)
                             .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets all sync records for a specific merchant-channel combination
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByMerchantChannelAsync(DbObjectId merchantChannelId)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.MerchantProductFeedId == merchantChannelId)
                                    .OrderByDescending(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets all syncs with a specific status across all merchants
    /// </summary>
    public async Task<List<ProductFeedSync>> GetBySyncStatusAsync(ProductSyncStatus status)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.SyncStatus == status)
                                    .OrderByDescending(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets failed syncs for retry processing, optionally filtered by merchant
    /// </summary>
    public async Task<List<ProductFeedSync>> GetFailedSyncsAsync(DbObjectId? merchantId = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs.Where(s => s.SyncStatus == ProductSyncStatus.Failed);

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }

        var results = await query.OrderByDescending(s => s.LastSyncAttemptUtc).ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets pending syncs that are ready for processing, optionally filtered by merchant
    /// </summary>
    public async Task<List<ProductFeedSync>> GetPendingSyncsAsync(DbObjectId? merchantId = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs.Where(s => s.SyncStatus == ProductSyncStatus.Pending);

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }

        // The oldest pending record comes first, so work is taken in creation order.
        var results = await query.OrderBy(s => s.CreatedOnUtc).ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets syncs that require retry (failed with retry count less than 3)
    /// </summary>
    public async Task<List<ProductFeedSync>> GetSyncsRequiringRetryAsync()
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.SyncStatus == ProductSyncStatus.Failed && s.SyncAttemptCount < 3)
                                    .OrderBy(s => s.LastSyncAttemptUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets syncs created since a specific date for a merchant
    /// </summary>
    public async Task<List<ProductFeedSync>> GetRecentSyncsAsync(DbObjectId merchantId, DateTime since)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.MerchantId == merchantId && s.CreatedOnUtc >= since)
                                    .OrderByDescending(s => s.CreatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets syncs for billing purposes with detailed information
    /// </summary>
    public async Task<List<ProductFeedSync>> GetSyncsForBillingAsync(DbObjectId merchantId, DateTime fromDate, DateTime toDate)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.MerchantId == merchantId &&
                                               s.CreatedOnUtc >= fromDate &&
                                               s.CreatedOnUtc <= toDate)
                                    .OrderBy(s => s.CreatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets syncs that are stale (pending for too long)
    /// </summary>
    public async Task<List<ProductFeedSync>> GetStalesyncsAsync(TimeSpan maxAge)
    {
        // With maxAge of 30 minutes at 12:00 UTC, the cutoff is 11:30. Only Pending records last
        // updated strictly before 11:30 are returned.
        var cutoffDate = DateTime.UtcNow.Subtract(maxAge);
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.UpdatedOnUtc < cutoffDate && s.SyncStatus == ProductSyncStatus.Pending)
                                    .OrderBy(s => s.UpdatedOnUtc)
                                    .ToListAsync();
        return results ?? [];
    }

    #endregion

    #region Batch Operations

    /// <summary>
    /// Creates multiple sync records in batch for high-volume operations
    /// </summary>
    public async Task<List<ProductFeedSync>> CreateBatchAsync(List<ProductFeedSync> syncs)
    {
        // All records in one batch share this timestamp, so they sort as ties on CreatedOnUtc and
        // UpdatedOnUtc.
        var timestamp = DateTime.UtcNow;

        // Every record gets its Id before any write. If a write fails partway, the earlier records
        // are stored and the rest carry Ids that were never saved.
        foreach (var sync in syncs)
        {
            sync.Id = DbObjectId.NewId();
            sync.CreatedOnUtc = timestamp;
            sync.UpdatedOnUtc = timestamp;
        }

        // Writes run one at a time in list order, with one round trip per record.
        foreach (var sync in syncs)
        {
            await DbCentre.ProductFeedSyncs.ReplaceAsync(sync, true);
        }

        return syncs;
    }

    /// <summary>
    /// Updates multiple sync records in batch for high-volume operations
    /// </summary>
    public async Task<List<ProductFeedSync>> UpdateBatchAsync(List<ProductFeedSync> syncs)
    {
        // The whole batch shares one UpdatedOnUtc. Writes are sequential, so a failure partway
        // leaves the earlier records updated and the later ones unchanged.
        var timestamp = DateTime.UtcNow;

        foreach (var sync in syncs)
        {
            sync.UpdatedOnUtc = timestamp;
            await DbCentre.ProductFeedSyncs.ReplaceAsync(sync, false);
        }

        return syncs;
    }

    /// <summary>
    /// Bulk updates sync status for multiple syncs
    /// </summary>
    public async Task<int> BulkUpdateStatusAsync(List<DbObjectId> syncIds, ProductSyncStatus newStatus)
    {
        var updatedCount = 0;
        // Ids that match no record are skipped and not counted. A repeated Id is read and written
        // again and counted each time. Each Id costs one read and one write.
        foreach (var syncId in syncIds)
        {
            var sync = await GetByIdAsync(syncId);
            if (sync != null)
            {
                sync.SyncStatus = newStatus;
                // UpdateAsync stamps UpdatedOnUtc again just before writing.
                sync.UpdatedOnUtc = DateTime.UtcNow;
                await UpdateAsync(sync);
                updatedCount++;
            }
        }
        return updatedCount;
    }

    #endregion

    #region Analytics and Reporting

    /// <summary>
    /// Gets sync count by status for a merchant
    /// </summary>
    public async Task<Dictionary<ProductSyncStatus, int>> GetSyncStatusDistributionAsync(DbObjectId? merchantId = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }

        // Every matching record is loaded into memory to group it. Statuses with no records are
        // absent from the dictionary rather than mapped to 0.
        var syncs = await query.ToListAsync();
        return (syncs ?? []).GroupBy(s => s.SyncStatus)
                      .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Gets sync count by channel for a merchant
    /// </summary>
    public async Task<Dictionary<ProductFeedType, int>> GetSyncChannelDistributionAsync(DbObjectId merchantId)
    {
        var syncs = await DbCentre.ProductFeedSyncs
                                  .Where(s => s.MerchantId == merchantId)
                                  .ToListAsync();
        // Feed types with no records are absent from the result.
        return (syncs ?? [])
              .GroupBy(s => s.FeedType)
              .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Gets average sync time statistics
    /// </summary>
    public async Task<double> GetAverageSyncTimeAsync(DbObjectId? merchantId = null, ProductFeedType? channelType = null)
    {
        var query = DbCentre.ProductFeedSyncs.Where(s => s.SyncStatus == ProductSyncStatus.Synced);

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }

        if (channelType.HasValue)
        {
            query = query.Where(s => s.FeedType == channelType.Value);
        }

        var syncs = await query.ToListAsync() ?? new List<ProductFeedSync>();

        if (!syncs.Any())
            return 0;

        // Calculate average based on sync duration
        return syncs
                           .Where(s => s.LastSyncDuration.HasValue)
                           .Select(s => s.LastSyncDuration!.Value.TotalSeconds)
                           .DefaultIfEmpty(0)
                           .Average();
    }

    /// <summary>
    /// Gets sync success rate for a merchant
    /// </summary>
    public async Task<double> GetSyncSuccessRateAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }
        if (fromDate.HasValue)
        {
            query = query.Where(s => s.CreatedOnUtc >= fromDate.Value);
        }
        if (toDate.HasValue)
        {
            query = query.Where(s => s.CreatedOnUtc <= toDate.Value);
        }

        var syncs = await query.ToListAsync() ?? [];

        // An empty set returns 0, which cannot be told apart from one where every record failed.
        if (!syncs.Any())
            return 0;

        var successfulSyncs = syncs.Count(s => s.SyncStatus == ProductSyncStatus.Synced);
        // The result is a percentage from 0 to 100. With 3 Synced out of 4 records it is 75.
        return (double)successfulSyncs / syncs.Count * 100;
    }

    /// <summary>
    /// Gets the failed syncs with the most attempts for a merchant
    /// </summary>
    public async Task<List<ProductFeedSync>> GetTopErrorProneProductsAsync(DbObjectId merchantId, int limit = 10)
    {
        var results = await DbCentre.ProductFeedSyncs
                                    .Where(s => s.MerchantId == merchantId && s.SyncStatus == ProductSyncStatus.Failed)
                                    .OrderByDescending(s => s.SyncAttemptCount)
                                    .Take(limit)
                                    .ToListAsync();
        return results ?? [];
    }

    /// <summary>
    /// Gets total sync count with optional filtering
    /// </summary>
    public async Task<long> GetTotalSyncCountAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
        {
            query = query.Where(s => s.MerchantId == merchantId.Value);
        }

        if (fromDate.HasValue)
        {
            query = query.Where(s => s.CreatedOnUtc >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            query = query.Where(s => s.CreatedOnUtc <= toDate.Value);
        }

        // The count runs on the server. The date bounds are inclusive, matching
        // GetSyncSuccessRateAsync.
        return await query.CountAsync();
    }

    #endregion
}
