using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// MongoDB-based repository for enhanced sales channels following the established repository patterns	/// </summary>
public class EnhancedSalesChannelRepository : PlatformDbRepository, ISalesChannelRepository
{
    public EnhancedSalesChannelRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Creates a new sales channel	/// </summary>
    /// <param name="channel">Sales channel to create</param>
    /// <returns>Created sales channel</returns>
    public async Task<SalesChannel> CreateAsync(SalesChannel channel)
    {
        // Every method wraps any failure in InvalidOperationException, including its own argument
        // checks. Callers catching ArgumentNullException or ArgumentException directly will not
        // see them; the original exception is in InnerException.
        try
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            // Ensure ID is generated if not set
            if (channel.Id.IsNullOrEmpty())
                channel.Id = DbObjectId.NewId();

            // Set creation timestamp
            channel.Status = EntityStatus.Active;
            // Create always sets Status to Active and overwrites any CreatedOnUtc the caller set.
            // The two UtcNow reads are separate, so CreatedOnUtc and ModifiedOnUtc can differ
            // slightly.
            channel.CreatedOnUtc = DateTime.UtcNow;
            channel.ModifiedOnUtc = DateTime.UtcNow;

            await DbCentre.SalesChannels.ReplaceAsync(channel, true);
            return channel;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to create enhanced sales channel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Updates an existing sales channel	/// </summary>
    /// <param name="channel">Sales channel to update</param>
    /// <returns>Updated sales channel</returns>
    public async Task<SalesChannel> UpdateAsync(SalesChannel channel)
    {
        try
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            // Unlike Create, an update needs an existing id. It leaves Status and CreatedOnUtc as
            // the caller supplies them and stamps only ModifiedOnUtc.
            if (channel.Id.IsNullOrEmpty())
                throw new ArgumentException("Channel ID cannot be null or empty for update operation", nameof(channel));

            // Update modification timestamp
            channel.ModifiedOnUtc = DateTime.UtcNow;

            await DbCentre.SalesChannels.ReplaceAsync(channel, true);
            return channel;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update enhanced sales channel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Deletes a sales channel	/// </summary>
    /// <param name="channelId">Sales channel ID</param>
    /// <returns>True if deleted successfully</returns>
    public async Task<bool> DeleteAsync(DbObjectId channelId)
    {
        try
        {
            // An empty id is an error here, while GetByIdAsync returns null for it and the
            // merchant queries return an empty result.
            if (channelId.IsNullOrEmpty())
                throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));

            var result = await DbCentre.SalesChannels
                .Where(c => c.Id == channelId)
                .DeleteAsync();

            // Returns false when no document matched the id, rather than throwing.
            return result.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete enhanced sales channel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets a sales channel by ID	/// </summary>
    /// <param name="channelId">Sales channel ID</param>
    /// <returns>Sales channel or null if not found</returns>
    public async Task<SalesChannel?> GetByIdAsync(DbObjectId channelId)
    {
        try
        {
            // An empty id returns null without querying the store.
            if (channelId.IsNullOrEmpty())
                return null;

            return await DbCentre.SalesChannels
                .Where(c => c.Id == channelId)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get enhanced sales channel by ID: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets all sales channels	/// </summary>
    /// <returns>Collection of all sales channels</returns>
    public async Task<SalesChannelCollection> GetAllAsync()
    {
        try
        {
            var channels = await DbCentre.SalesChannels
                .OrderByDescending(c => c.CreatedOnUtc)
                .ToListAsync();

            var result = new SalesChannelCollection();
            // Callers always get a collection, never null, even when nothing matches.
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get all enhanced sales channels: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels with filters	/// </summary>
    /// <param name="ownerMerchantId">Optional owner merchant filter</param>
    /// <param name="channelType">Optional channel type filter</param>
    /// <param name="marketplacePlatform">Optional marketplace platform filter</param>
    /// <param name="isActive">Optional active status filter</param>
    /// <param name="orderSyncEnabled">Optional order sync filter</param>
    /// <param name="inventorySyncEnabled">Optional inventory sync filter</param>
    /// <param name="minRevenue">Optional minimum revenue filter</param>
    /// <param name="minOrders">Optional minimum orders filter</param>
    /// <param name="pageNumber">Page number for pagination</param>
    /// <param name="pageSize">Page size for pagination</param>
    /// <param name="sortBy">Sort field</param>
    /// <param name="sortDirection">Sort direction</param>
    /// <returns>Collection of filtered sales channels</returns>
    public async Task<SalesChannelCollection> GetChannelsAsync(
        DbObjectId? ownerMerchantId = null,
        SalesChannelType? channelType = null,
        ProductFeedType? marketplacePlatform = null,
        bool? isActive = null,
        bool? orderSyncEnabled = null,
        bool? inventorySyncEnabled = null,
        decimal? minRevenue = null,
        int? minOrders = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null)
    {
        try
        {
            // An always-true filter gives a starting query, so each optional filter below can be
            // chained on. The filters combine with AND, and a null argument adds no condition. A
            // present but empty ownerMerchantId is also treated as no owner filter.
            var query = DbCentre.SalesChannels.Where(c => true);

            // Apply filters
            if (ownerMerchantId.HasValue && !ownerMerchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == ownerMerchantId.Value);

            if (channelType.HasValue)
                query = query.Where(c => c.ChannelType == channelType.Value);

            if (marketplacePlatform.HasValue)
                query = query.Where(c => c.MarketplacePlatform == marketplacePlatform.Value);

            if (isActive.HasValue)
                query = query.Where(c => c.IsActive == isActive.Value);

            if (orderSyncEnabled.HasValue)
                query = query.Where(c => c.EnableOrderSync == orderSyncEnabled.Value);

            if (inventorySyncEnabled.HasValue)
                query = query.Where(c => c.EnableInventorySync == inventorySyncEnabled.Value);

            // minRevenue and minOrders are inclusive lower bounds; for example, minOrders 10 keeps
            // a channel with exactly 10 orders.
            if (minRevenue.HasValue)
                query = query.Where(c => c.TotalRevenue >= minRevenue.Value);

            if (minOrders.HasValue)
                query = query.Where(c => c.TotalOrders >= minOrders.Value);

            // Apply sorting
            var isDescending = sortDirection?.ToLower() == "desc";
            // sortBy and sortDirection are compared after ToLower, so matching ignores case. Any
            // sortDirection other than "desc", null included, sorts ascending. An unknown or null
            // sortBy falls back to newest-created first, whatever the direction says.
            query = sortBy?.ToLower() switch
            {
                "name" => isDescending ? query.OrderByDescending(c => c.Name) : query.OrderBy(c => c.Name),
                "revenue" => isDescending ? query.OrderByDescending(c => c.TotalRevenue) : query.OrderBy(c => c.TotalRevenue),
                "orders" => isDescending ? query.OrderByDescending(c => c.TotalOrders) : query.OrderBy(c => c.TotalOrders),
                "createdon" => isDescending ? query.OrderByDescending(c => c.CreatedOnUtc) : query.OrderBy(c => c.CreatedOnUtc),
                _ => query.OrderByDescending(c => c.CreatedOnUtc)
            };

            // Apply pagination
            var skip = Math.Max(0, (page - 1) * pageSize);
            // Skip is (page - 1) * pageSize, clamped at zero. For example, page 3 with pageSize 50
            // skips 100 and returns items 101 to 150. A page of 1, 0 or below skips nothing and
            // returns the first page, and a pageSize of 0 returns an empty collection.
            var channels = await query.Skip(skip).Take(pageSize).ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels with filters: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels by merchant ID	/// </summary>
    /// <param name="merchantId">Merchant ID</param>
    /// <returns>Collection of sales channels for the merchant</returns>
    public async Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId)
    {
        try
        {
            // An empty merchant id returns an empty collection without querying the store.
            if (merchantId.IsNullOrEmpty())
                return new SalesChannelCollection();

            var channels = await DbCentre.SalesChannels
                .Where(c => c.OwnerMerchantId == merchantId)
                .OrderByDescending(c => c.TotalRevenue)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels by channel type	/// </summary>
    /// <param name="channelType">Channel type</param>
    /// <returns>Collection of sales channels of the specified type</returns>
    public async Task<SalesChannelCollection> GetByChannelTypeAsync(SalesChannelType channelType)
    {
        try
        {
            var channels = await DbCentre.SalesChannels
                .Where(c => c.ChannelType == channelType)
                .OrderByDescending(c => c.TotalRevenue)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets active sales channels	/// </summary>
    /// <returns>Collection of active sales channels</returns>
    public async Task<SalesChannelCollection> GetActiveChannelsAsync()
    {
        try
        {
            // "Active" requires both IsActive true and Status Active. A channel with only one of
            // the two is excluded, and the same rule applies to the active count and to top
            // performers.
            var channels = await DbCentre.SalesChannels
                .Where(c => c.IsActive == true && c.Status == EntityStatus.Active)
                .OrderByDescending(c => c.TotalRevenue)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get active channels: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels by marketplace platform	/// </summary>
    /// <param name="platform">Marketplace platform</param>
    /// <returns>Collection of sales channels for the platform</returns>
    public async Task<SalesChannelCollection> GetByMarketplacePlatformAsync(ProductFeedType platform)
    {
        try
        {
            var channels = await DbCentre.SalesChannels
                .Where(c => c.MarketplacePlatform == platform)
                .OrderByDescending(c => c.TotalRevenue)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels by marketplace platform: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets top performing sales channels	/// </summary>
    /// <param name="merchantId">Optional merchant filter</param>
    /// <param name="count">Number of channels to return</param>
    /// <returns>Collection of top performing sales channels</returns>
    public async Task<SalesChannelCollection> GetTopPerformingChannelsAsync(
        DbObjectId? merchantId = null,
        int count = 10)
    {
        try
        {
            var query = DbCentre.SalesChannels
                .Where(c => c.IsActive == true && c.Status == EntityStatus.Active);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

            // Ranking is by stored TotalRevenue only. A count of 0 returns an empty collection.
            var channels = await query
                .OrderByDescending(c => c.TotalRevenue)
                .Take(count)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get top performing channels: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels grouped by channel type	/// </summary>
    /// <param name="merchantId">Optional merchant filter</param>
    /// <returns>Dictionary of channel types and their channels</returns>
    public async Task<Dictionary<SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByChannelTypeAsync(
        DbObjectId? merchantId = null)
    {
        try
        {
            var query = DbCentre.SalesChannels.Where(c => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

            var channels = await query.ToListAsync();

            // Only channel types that have at least one channel appear as keys; a type with no
            // channels is absent rather than mapped to an empty list.
            return channels?.GroupBy(c => c.ChannelType)
                           .ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<SalesChannelType, List<SalesChannel>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels grouped by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Searches sales channels by name or description	/// </summary>
    /// <param name="searchTerm">Search term</param>
    /// <param name="merchantId">Optional merchant filter</param>
    /// <returns>Collection of matching sales channels</returns>
    public async Task<SalesChannelCollection> SearchChannelsAsync(string searchTerm, DbObjectId? merchantId = null)
    {
        try
        {
            // A null, empty or whitespace-only term returns nothing, rather than every channel.
            if (string.IsNullOrWhiteSpace(searchTerm))
                return new SalesChannelCollection();

            // Besides name and description, the integration API endpoint is also matched, as a
            // substring.
            var query = DbCentre.SalesChannels
                .Where(c => c.Name.Contains(searchTerm) || 
                           c.Description.Contains(searchTerm) ||
                           c.IntegrationSettings.ApiEndpoint.Contains(searchTerm));

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

            var channels = await query.OrderByDescending(c => c.TotalRevenue).ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to search channels: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets channels that need sync (haven't been synced recently)	/// </summary>
    /// <param name="lastSyncBefore">Channels not synced before this date</param>
    /// <returns>Collection of channels needing sync</returns>
    public async Task<SalesChannelCollection> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null)
    {
        try
        {
            // With no lastSyncBefore, the cutoff is one hour before the current UTC time. A
            // channel last synced 59 minutes ago is left out, and one synced 61 minutes ago is
            // returned. A passed value is compared with LastSyncUtc as given, with no time-zone
            // conversion.
            var cutoffTime = lastSyncBefore ?? DateTime.UtcNow.AddHours(-1);

            // A channel qualifies only if IsActive is true and order sync or inventory sync is
            // enabled. Status is not checked here, unlike the other active-channel queries.
            // Channels never synced always qualify and come first, because a missing LastSyncUtc
            // sorts as DateTime.MinValue, ahead of the oldest real sync time.
            var channels = await DbCentre.SalesChannels
                .Where(c => c.IsActive == true && 
                           (c.EnableOrderSync == true || c.EnableInventorySync == true) &&
                           (!c.SyncSettings.LastSyncUtc.HasValue || c.SyncSettings.LastSyncUtc.Value < cutoffTime))
                .OrderBy(c => c.SyncSettings.LastSyncUtc ?? DateTime.MinValue)
                .ToListAsync();

            var result = new SalesChannelCollection();
            if (channels != null && channels.Any())
            {
                result.AddRange(channels);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels for sync: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets total channels count	/// </summary>
    /// <returns>Total number of channels</returns>
    public async Task<long> GetTotalChannelsCountAsync()
    {
        try
        {
            // Counts every stored channel, whatever its IsActive flag or Status.
            return await DbCentre.SalesChannels.CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total channels count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets active channels count	/// </summary>
    /// <returns>Number of active channels</returns>
    public async Task<long> GetActiveChannelsCountAsync()
    {
        try
        {
            return await DbCentre.SalesChannels
                .Where(c => c.IsActive == true && c.Status == EntityStatus.Active)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get active channels count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets channels count by merchant	/// </summary>
    /// <param name="merchantId">Merchant ID</param>
    /// <returns>Number of channels for the merchant</returns>
    public async Task<long> GetChannelsCountByMerchantAsync(DbObjectId merchantId)
    {
        try
        {
            // An empty merchant id yields 0 without querying the store.
            if (merchantId.IsNullOrEmpty())
                return 0;

            return await DbCentre.SalesChannels
                .Where(c => c.OwnerMerchantId == merchantId)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels count by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets total revenue across all or specific merchant channels	/// </summary>
    /// <param name="merchantId">Optional merchant filter</param>
    /// <param name="fromDate">Optional start date</param>
    /// <param name="toDate">Optional end date</param>
    /// <returns>Total revenue</returns>
    public async Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId = null, 
                                                   DateTime? fromDate = null, 
                                                   DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.SalesChannels.Where(c => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

            // Every matching channel is loaded and its TotalRevenue summed in memory, so the cost
            // grows with the number of channels. With no channels the total is 0.
            var channels = await query.ToListAsync();
            return channels?.Sum(c => c.TotalRevenue) ?? 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total revenue: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets revenue breakdown by channel type	/// </summary>
    /// <param name="merchantId">Optional merchant filter</param>
    /// <param name="fromDate">Optional start date</param>
    /// <param name="toDate">Optional end date</param>
    /// <returns>Dictionary of channel types and their revenue</returns>
    public async Task<Dictionary<SalesChannelType, decimal>> GetRevenueByChannelChannelTypeAsync(
        DbObjectId? merchantId = null, 
        DateTime? fromDate = null, 
        DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.SalesChannels.Where(c => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(c => c.OwnerMerchantId == merchantId.Value);

            var channels = await query.ToListAsync();

            // Revenue is summed per channel type in memory. Types with no channels are absent from
            // the result, not present with 0.
            return channels?.GroupBy(c => c.ChannelType)
                           .ToDictionary(g => g.Key, g => g.Sum(c => c.TotalRevenue)) ?? new Dictionary<SalesChannelType, decimal>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get revenue by channel type: {ex.Message}", ex);
        }
    }

    // Additional methods required by ISalesChannelRepository interface

    /// <summary>
    /// Updates multiple sales channels
    /// </summary>
    /// <param name="channels">Collection of sales channels to update</param>
    /// <returns>Task representing the asynchronous operation</returns>
    public async Task<bool> UpdateMultipleChannelsAsync(List<SalesChannel> channels)
    {
        try
        {
            // A null or empty list does nothing and still reports success.
            if (channels?.Any() != true)
                return true;

            // Channels are replaced one at a time. If one replacement fails, the earlier ones stay
            // written, the remaining ones are not attempted, and the wrapped exception is thrown
            // instead of false.
            foreach (var channel in channels)
            {
                // Each channel gets its own UtcNow reading, so timestamps within one call can
                // differ slightly.
                channel.ModifiedOnUtc = DateTime.UtcNow;
                await DbCentre.SalesChannels.ReplaceAsync(channel, true);
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update multiple channels: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk updates active status for multiple channels
    /// </summary>
    /// <param name="channelIds">Collection of channel IDs</param>
    /// <param name="isActive">New active status</param>
    /// <returns>Task representing the asynchronous operation</returns>
    public async Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive)
    {
        try
        {
            if (channelIds?.Any() != true)
                return true;

            // Ids with no stored channel are skipped without error, and so are empty ids, since
            // GetByIdAsync returns null for them. The method still returns true even if nothing
            // changed.
            foreach (var channelId in channelIds)
            {
                var channel = await GetByIdAsync(channelId);
                if (channel != null)
                {
                    channel.IsActive = isActive;
                    channel.ModifiedOnUtc = DateTime.UtcNow;
                    // A failure inside UpdateAsync is already an InvalidOperationException, so
                    // here it arrives wrapped a second time.
                    await UpdateAsync(channel);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update active status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels by type
    /// </summary>
    /// <param name="channelType">Sales channel type</param>
    /// <returns>Collection of channels of specified type</returns>
    public async Task<SalesChannelCollection> GetByTypeAsync(SalesChannelType channelType)
    {
        try
        {
            // This reads EnhancedSalesChannels, not SalesChannels as the methods above do, and
            // applies no ordering. Results therefore come back in store order, unlike
            // GetByChannelTypeAsync, which sorts by revenue.
            var query = DbCentre.EnhancedSalesChannels.Where(c => c.ChannelType == channelType);
            var channels = await query.ToListAsync();
            
            var collection = new SalesChannelCollection();
            if (channels?.Any() == true)
            {
                collection.AddRange(channels);
            }
            
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets sales channels grouped by type for a merchant
    /// </summary>
    /// <param name="merchantId">Merchant ID (optional)</param>
    /// <returns>Dictionary of channels grouped by type</returns>
    public async Task<Dictionary<SalesChannelType, List<SalesChannel>>?> GetChannelsGroupedByTypeAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // A null or empty merchantId reads the whole set with no owner filter.
            var query = merchantId.IsNotNullOrEmpty()
                ? DbCentre.EnhancedSalesChannels.Where(c => c.OwnerMerchantId == merchantId)
                : DbCentre.EnhancedSalesChannels;
                
            var channels = await query.ToListAsync();
            
            // After a successful query the result is never null; an empty set gives an empty
            // dictionary.
            return channels?.GroupBy(c => c.ChannelType)
                          .ToDictionary(g => g.Key, g => g.ToList()) 
                          ?? new Dictionary<SalesChannelType, List<SalesChannel>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get channels grouped by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets revenue breakdown by channel type
    /// </summary>
    /// <param name="merchantId">Merchant ID (optional)</param>
    /// <param name="fromDate">From date filter (optional)</param>
    /// <param name="toDate">To date filter (optional)</param>
    /// <returns>Dictionary with channel types and their revenue</returns>
    public async Task<Dictionary<SalesChannelType, decimal>?> GetRevenueByChannelTypeAsync(
        DbObjectId? merchantId = null, 
        DateTime? fromDate = null, 
        DateTime? toDate = null)
    {
        try
        {
            var query = merchantId.IsNotNullOrEmpty()
                ? DbCentre.EnhancedSalesChannels.Where(c => c.OwnerMerchantId == merchantId)
                : DbCentre.EnhancedSalesChannels;
                
            var channels = await query.ToListAsync();
            
            return channels?.GroupBy(c => c.ChannelType)
                          .ToDictionary(g => g.Key, g => g.Sum(c => c.TotalRevenue))
                          ?? new Dictionary<SalesChannelType, decimal>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get revenue by channel type: {ex.Message}", ex);
        }
    }
}
