/*
 * Stores and queries product feed sync records in the ProductFeedSyncs collection, one record per
 * product and feed, with a status, failure count, error list, timing and timestamps. Writes stamp
 * the UTC timestamps before saving, and the status methods load a record by id, change it in
 * memory and save it back through UpdateAsync. The list queries fall back to an empty list if the
 * driver returns null. The statistics methods mostly pull the matching records into memory and
 * group, average or count them there.
 */
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Platform.ProductFeeds;

public class ProductFeedSyncRepository : PlatformDbRepository, IProductFeedSyncRepository
{
    /// <summary>
    /// Hands the database and configuration to the base repository, which exposes the collections
    /// through DbCentre.
    /// </summary>
    public ProductFeedSyncRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Overwrites any Id the caller set, so each call stores a new record rather than replacing an
    /// existing one. CreatedOnUtc and UpdatedOnUtc read the clock separately and can differ by a
    /// tick. The upsert flag lets ReplaceAsync insert the record when no stored record has the new
    /// id.
    /// </summary>
    public async Task<ProductFeedSync> CreateAsync(ProductFeedSync sync)
    {
        sync.Id = DbObjectId.NewId();
        sync.CreatedOnUtc = DateTime.UtcNow;
        sync.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.ProductFeedSyncs.ReplaceAsync(sync, upsert: true);
        return sync;
    }

    /// <summary>
    /// Only refreshes UpdatedOnUtc; the record must already carry the Id of the stored record it
    /// replaces.
    /// </summary>
    public async Task<ProductFeedSync> UpdateAsync(ProductFeedSync sync)
    {
        sync.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.ProductFeedSyncs.ReplaceAsync(sync);
        return sync;
    }

    /// <summary>
    /// Returns true when at least one record was removed, false when the id matched nothing.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId syncId)
    {
        var result = await DbCentre.ProductFeedSyncs
            .Where(s => s.Id == syncId)
            .DeleteAsync();

        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Returns null when no record has the id; the status methods below rely on that null to return
    /// early.
    /// </summary>
    public async Task<ProductFeedSync> GetByIdAsync(DbObjectId syncId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.Id == syncId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Newest attempt first, matching most list queries here.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByMerchantAsync(DbObjectId merchantId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantId == merchantId)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// Filters on ProductFeedId, not on a separate channel field.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByChannelAsync(DbObjectId channelId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.ProductFeedId == channelId)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    public async Task<List<ProductFeedSync>> GetByProductAsync(DbObjectId productId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.ProductId == productId)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// Returns the first match or null; nothing here stops several records for the same product and
    /// feed, and then which one comes back is not fixed.
    /// </summary>
    public async Task<ProductFeedSync> GetByProductAndChannelAsync(DbObjectId productId, DbObjectId channelId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.ProductId == productId && s.ProductFeedId == channelId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Filters on MerchantProductFeedId, the merchant-level feed link rather than the feed itself.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetByMerchantChannelAsync(DbObjectId merchantChannelId)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantProductFeedId == merchantChannelId)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    public async Task<List<ProductFeedSync>> GetBySyncStatusAsync(ProductSyncStatus status)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.SyncStatus == status)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// The merchant filter is added only when an id is given; with null, failed records of every
    /// merchant are returned.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetFailedSyncsAsync(DbObjectId? merchantId = null)
    {
        var query = DbCentre.ProductFeedSyncs
            .Where(s => s.SyncStatus == ProductSyncStatus.Failed);

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        return await query.OrderByDescending(s => s.LastSyncAttemptUtc).ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// Sorted by CreatedOnUtc ascending so the oldest pending work comes first, unlike the other
    /// lists.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetPendingSyncsAsync(DbObjectId? merchantId = null)
    {
        var query = DbCentre.ProductFeedSyncs
            .Where(s => s.SyncStatus == ProductSyncStatus.Pending);

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        return await query.OrderBy(s => s.CreatedOnUtc).ToListAsync() ?? new List<ProductFeedSync>();
    }

    public async Task<List<ProductFeedSync>> GetSyncsRequiringRetryAsync()
    {
        // Get failed syncs that haven't been retried recently (e.g., more than 30 minutes ago)
        var retryThreshold = DateTime.UtcNow.AddMinutes(-30);

        // Three conditions must all hold: Failed status, fewer than 3 consecutive failures, and a
        // last attempt before the threshold. A record whose count reaches 3 drops out of retry for
        // good until a success resets the count. Oldest attempts come first.
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.SyncStatus == ProductSyncStatus.Failed
                     && s.ConsecutiveFailureCount < 3
                     && s.LastSyncAttemptUtc < retryThreshold)
            .OrderBy(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    public async Task<List<ProductFeedSync>> GetRecentSyncsAsync(DbObjectId merchantId, DateTime since)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantId == merchantId && s.LastSyncAttemptUtc >= since)
            .OrderByDescending(s => s.LastSyncAttemptUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// Both date bounds are inclusive and apply to LastSuccessfulSyncUtc; a record that succeeded
    /// in the range but failed later has lost Success status and is left out.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetSyncsForBillingAsync(DbObjectId merchantId, DateTime fromDate, DateTime toDate)
    {
        return await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantId == merchantId
                     && s.SyncStatus == ProductSyncStatus.Success
                     && s.LastSuccessfulSyncUtc >= fromDate
                     && s.LastSuccessfulSyncUtc <= toDate)
            .OrderBy(s => s.LastSuccessfulSyncUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// Staleness uses UpdatedOnUtc, so any write, not only a sync attempt, makes a record fresh
    /// again. With a maxAge of one hour, records untouched for more than an hour are returned,
    /// oldest first.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetStalesyncsAsync(TimeSpan maxAge)
    {
        var cutoffDate = DateTime.UtcNow.Subtract(maxAge);

        return await DbCentre.ProductFeedSyncs
            .Where(s => s.UpdatedOnUtc < cutoffDate)
            .OrderBy(s => s.UpdatedOnUtc)
            .ToListAsync() ?? new List<ProductFeedSync>();
    }

    /// <summary>
    /// An empty list returns at once without touching the database. All records share one
    /// timestamp, and any incoming Ids are replaced.
    /// </summary>
    public async Task<List<ProductFeedSync>> CreateBatchAsync(List<ProductFeedSync> syncs)
    {
        if (!syncs.Any()) return syncs;

        var utcNow = DateTime.UtcNow;
        foreach (var sync in syncs)
        {
            sync.Id = DbObjectId.NewId();
            sync.CreatedOnUtc = utcNow;
            sync.UpdatedOnUtc = utcNow;
        }

        await DbCentre.ProductFeedSyncs.InsertManyAsync(syncs);
        return syncs;
    }

    /// <summary>
    /// Saves records one at a time, in list order, with no transaction, so an exception partway
    /// leaves the earlier records saved. UpdateAsync is not called, so utcNow is the value stored.
    /// </summary>
    public async Task<List<ProductFeedSync>> UpdateBatchAsync(List<ProductFeedSync> syncs)
    {
        if (!syncs.Any()) return syncs;

        // Update timestamps
        var utcNow = DateTime.UtcNow;
        foreach (var sync in syncs)
        {
            sync.UpdatedOnUtc = utcNow;
        }

        // Replace each record
        foreach (var sync in syncs)
        {
            await DbCentre.ProductFeedSyncs.ReplaceAsync(sync);
        }

        return syncs;
    }

    /// <summary>
    /// Performs a read and a full replace per id; ids with no record are skipped and not counted.
    /// The returned count is how many records were found and saved.
    /// </summary>
    public async Task<int> BulkUpdateStatusAsync(List<DbObjectId> syncIds, ProductSyncStatus newStatus)
    {
        if (!syncIds.Any()) return 0;

        var updatedCount = 0;
        foreach (var syncId in syncIds)
        {
            var sync = await GetByIdAsync(syncId);
            if (sync != null)
            {
                sync.SyncStatus = newStatus;
                sync.UpdatedOnUtc = DateTime.UtcNow;
                await UpdateAsync(sync);
                updatedCount++;
            }
        }

        return updatedCount;
    }

    /// <summary>
    /// Loads every matching record into memory before grouping. Statuses with no records are absent
    /// from the dictionary rather than mapped to 0.
    /// </summary>
    public async Task<Dictionary<ProductSyncStatus, int>> GetSyncStatusDistributionAsync(DbObjectId? merchantId = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        var syncs = await query.ToListAsync() ?? new List<ProductFeedSync>();

        return syncs
            .GroupBy(s => s.SyncStatus)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToDictionary(x => x.Status, x => x.Count);
    }

    /// <summary>
    /// Groups by FeedType; as above, feed types with no records do not appear.
    /// </summary>
    public async Task<Dictionary<ProductFeedType, int>> GetSyncChannelDistributionAsync(DbObjectId merchantId)
    {
        var syncs = await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantId == merchantId)
            .ToListAsync() ?? new List<ProductFeedSync>();

        return syncs
            .GroupBy(s => s.FeedType)
            .Select(g => new { Channel = g.Key, Count = g.Count() })
            .ToDictionary(x => x.Channel, x => x.Count);
    }

    /// <summary>
    /// Ranks products by the sum of ConsecutiveFailureCount over their failing records, keeps the
    /// top limit, and returns the most recently attempted record of each. Example: product A with
    /// counts 2 and 3 sums to 5 and ranks above product B with one record at 4.
    /// </summary>
    public async Task<List<ProductFeedSync>> GetTopErrorProneProductsAsync(DbObjectId merchantId, int limit = 10)
    {
        var failingSyncs = await DbCentre.ProductFeedSyncs
            .Where(s => s.MerchantId == merchantId && s.ConsecutiveFailureCount > 0)
            .ToListAsync() ?? new List<ProductFeedSync>();

        return failingSyncs
            .GroupBy(s => s.ProductId)
            .OrderByDescending(g => g.Sum(s => s.ConsecutiveFailureCount))
            .Take(limit)
            .SelectMany(g => g.OrderByDescending(s => s.LastSyncAttemptUtc).Take(1))
            .ToList();
    }

    /// <summary>
    /// Only successful records with a recorded duration count. The result is in milliseconds, and 0
    /// when nothing matches: durations of 100 ms and 300 ms give 200.
    /// </summary>
    public async Task<double> GetAverageSyncTimeAsync(DbObjectId? merchantId = null, ProductFeedType? channelType = null)
    {
        var query = DbCentre.ProductFeedSyncs
            .Where(s => s.SyncStatus == ProductSyncStatus.Success && s.LastSyncDuration.HasValue);

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        if (channelType.HasValue)
            query = query.Where(s => s.FeedType == channelType.Value);

        var syncs = await query.ToListAsync() ?? new List<ProductFeedSync>();

        return syncs.Any() ? syncs.Average(s => s.LastSyncDuration!.Value.TotalMilliseconds) : 0;
    }

    /// <summary>
    /// Date bounds apply to LastSyncAttemptUtc and are inclusive; the count is taken by the query
    /// rather than by loading records.
    /// </summary>
    public async Task<long> GetTotalSyncCountAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        if (fromDate.HasValue)
            query = query.Where(s => s.LastSyncAttemptUtc >= fromDate.Value);

        if (toDate.HasValue)
            query = query.Where(s => s.LastSyncAttemptUtc <= toDate.Value);

        return await query.CountAsync();
    }

    /// <summary>
    /// Uses the same filters as GetTotalSyncCountAsync but loads the records to count successes.
    /// The result is a percentage from 0 to 100: 6 successes out of 8 records gives 75. No records
    /// gives 0.
    /// </summary>
    public async Task<double> GetSyncSuccessRateAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        IMongoQuery<ProductFeedSync> query = DbCentre.ProductFeedSyncs;

        if (merchantId.HasValue)
            query = query.Where(s => s.MerchantId == merchantId.Value);

        if (fromDate.HasValue)
            query = query.Where(s => s.LastSyncAttemptUtc >= fromDate.Value);

        if (toDate.HasValue)
            query = query.Where(s => s.LastSyncAttemptUtc <= toDate.Value);

        var syncs = await query.ToListAsync() ?? new List<ProductFeedSync>();

        if (!syncs.Any()) return 0;

        var successCount = syncs.Count(s => s.SyncStatus == ProductSyncStatus.Success);
        return (double)successCount / syncs.Count * 100;
    }

    /// <summary>
    /// Success clears the failure count and error list, and Failed adds one to the count and
    /// appends an error only when a message is given. Any other status just updates the status and
    /// timestamps. Example: a record at 2 failures that fails again reaches 3 and leaves the retry
    /// query. A missing id returns silently.
    /// </summary>
    public async Task UpdateSyncStatusAsync(DbObjectId syncId, ProductSyncStatus status, string? errorMessage = null, int? syncDurationMs = null)
    {
        var sync = await GetByIdAsync(syncId);
        if (sync == null) return;

        sync.SyncStatus = status;
        sync.LastSyncAttemptUtc = DateTime.UtcNow;
        sync.UpdatedOnUtc = DateTime.UtcNow;

        if (status == ProductSyncStatus.Success)
        {
            sync.LastSuccessfulSyncUtc = DateTime.UtcNow;
            sync.ConsecutiveFailureCount = 0;
            sync.SyncErrors = new List<ProductSyncError>();
        }
        else if (status == ProductSyncStatus.Failed)
        {
            sync.ConsecutiveFailureCount++;

            // Add error to sync errors list
            if (!string.IsNullOrEmpty(errorMessage))
            {
                sync.SyncErrors.Add(new ProductSyncError
                {
                    ErrorTimestampUtc = DateTime.UtcNow,
                    ErrorType = ProductSyncErrorType.Unknown,
                    ErrorCode = "SYNC_FAILED",
                    ErrorMessage = errorMessage,
                    Severity = ProductSyncErrorSeverity.Error,
                    IsRetryable = true
                });
            }
        }

        // When no duration is passed, the previous LastSyncDuration is kept.
        if (syncDurationMs.HasValue)
        {
            sync.LastSyncDuration = TimeSpan.FromMilliseconds(syncDurationMs.Value);
        }

        await UpdateAsync(sync);
    }

    /// <summary>
    /// Unlike UpdateSyncStatusAsync, this always overwrites the external ids, and ExternalVariantId
    /// becomes null when not given. The duration is always stored, defaulting to 0 ms, which then
    /// counts in the average.
    /// </summary>
    public async Task RecordSuccessfulSyncAsync(DbObjectId syncId, string externalProductId, string? externalVariantId = null, int syncDurationMs = 0)
    {
        var sync = await GetByIdAsync(syncId);
        if (sync == null) return;

        sync.SyncStatus = ProductSyncStatus.Success;
        sync.ExternalProductId = externalProductId;
        sync.ExternalVariantId = externalVariantId;
        sync.LastSuccessfulSyncUtc = DateTime.UtcNow;
        sync.LastSyncAttemptUtc = DateTime.UtcNow;
        sync.LastSyncDuration = TimeSpan.FromMilliseconds(syncDurationMs);
        sync.ConsecutiveFailureCount = 0;
        sync.SyncErrors = new List<ProductSyncError>();
        sync.UpdatedOnUtc = DateTime.UtcNow;

        await UpdateAsync(sync);
    }

    /// <summary>
    /// Age is measured from CreatedOnUtc, and only Success and Failed records are deleted, so
    /// pending or other in-progress records survive however old they are. The deleted count is cast
    /// to int for the caller.
    /// </summary>
    public async Task<int> CleanupOldSyncRecordsAsync(TimeSpan retentionPeriod)
    {
        var cutoffDate = DateTime.UtcNow.Subtract(retentionPeriod);

        var result = await DbCentre.ProductFeedSyncs
            .Where(s => s.CreatedOnUtc < cutoffDate && (s.SyncStatus == ProductSyncStatus.Success || s.SyncStatus == ProductSyncStatus.Failed))
            .DeleteAsync();

        return (int)result.DeletedCount;
    }
}
