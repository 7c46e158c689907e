/*
 * Declares an asynchronous storage contract for sales channels in the omnichannel data namespace;
 * it is a separate type from the same-named interface in the Biz.Sales data namespace. Beyond
 * single-channel create, update, delete and lookup, it offers filtered and paged listing, lookups
 * by merchant, type or marketplace platform, counts, revenue totals and bulk updates. Channel type
 * and platform enums are written with full namespaces because only the Biz.Sales common namespace
 * is imported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.OmniChannel;
public interface ISalesChannelRepository
{
    Task<SalesChannel> CreateAsync(SalesChannel channel);
    Task<SalesChannel> UpdateAsync(SalesChannel channel);
    Task<bool> DeleteAsync(DbObjectId channelId);
    Task<SalesChannel> GetByIdAsync(DbObjectId channelId);
    Task<SalesChannelCollection> GetAllAsync();
    /// <summary>
    /// Every filter is nullable and defaults to null. Paging defaults to page 1 with 50 items, and
    /// the sort field and direction are plain strings whose accepted values the signature does not
    /// fix.
    /// </summary>
    Task<SalesChannelCollection> GetChannelsAsync(
        DbObjectId? ownerMerchantId = null,
        TorroZo.Common.Platform.OmniChannel.SalesChannelType? channelType = null,
        TorroZo.Common.Platform.ProductFeeds.ProductFeedType? marketplacePlatform = null,
        bool? isActive = null,
        bool? orderSyncEnabled = null,
        bool? inventorySyncEnabled = null,
        decimal? minRevenue = null,
        int? minOrders = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null);
    Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId);
    Task<SalesChannelCollection> GetByTypeAsync(TorroZo.Common.Platform.OmniChannel.SalesChannelType channelType);
    Task<SalesChannelCollection> GetActiveChannelsAsync();
    Task<SalesChannelCollection> GetByMarketplacePlatformAsync(TorroZo.Common.Platform.ProductFeeds.ProductFeedType platform);
    Task<SalesChannelCollection> GetTopPerformingChannelsAsync(DbObjectId? merchantId = null, int count = 10);
    Task<Dictionary<TorroZo.Common.Platform.OmniChannel.SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByTypeAsync(DbObjectId? merchantId = null);
    Task<SalesChannelCollection> SearchChannelsAsync(string searchTerm, DbObjectId? merchantId = null);
    Task<SalesChannelCollection> GetChannelsForSyncAsync(DateTime? lastSyncBefore = null);
    Task<long> GetTotalChannelsCountAsync();
    Task<long> GetActiveChannelsCountAsync();
    Task<long> GetChannelsCountByMerchantAsync(DbObjectId merchantId);
    Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId = null, DateTime? fromDate = null, DateTime? toDate = null);
    /// <summary>
    /// Takes the same optional merchant and date bounds as GetTotalRevenueAsync but returns revenue
    /// split by channel type.
    /// </summary>
    Task<Dictionary<TorroZo.Common.Platform.OmniChannel.SalesChannelType, decimal>> GetRevenueByChannelTypeAsync(
        DbObjectId? merchantId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null);
    Task<bool> UpdateMultipleChannelsAsync(List<SalesChannel> channels);
    Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive);
}
