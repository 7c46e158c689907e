/*
 * Stores and reads sales channel records in the "enhanced_sales_channels" document collection,
 * fetching that collection from DbCentre on every call. Failures never reach callers: each method
 * catches them and returns a default (null, an empty list, false or 0). Most methods log the error
 * through AppConfig first, but CountAsync and TotalRevenueAsync return 0 without logging. Listing,
 * counting and revenue totals load every document into memory and work on it there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.Biz.OmniChannel
{
    public class EnhancedSalesChannelRepository : PlatformDbRepository<PlatformDb>, IEnhancedSalesChannelRepository
    {
        public EnhancedSalesChannelRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
            : base(dbCentre, appConfig) { }

        public async Task<TorroZo.Common.Platform.Biz.Sales.SalesChannel?> GetByIdAsync(string id)
        {
            try
            {
                // Any exception, including one raised while turning the string into a DbObjectId,
                // is caught below and gives null.
                return await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .FindOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching sales channel by id: {Id}", id);
                return null;
            }
        }

        public async Task<List<TorroZo.Common.Platform.Biz.Sales.SalesChannel>> ListAsync(int page = 1, int pageSize = 20, TorroZo.Common.Platform.OmniChannel.SalesChannelType? type = null, bool? isActive = null)
        {
            try
            {
                var channels = (await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .FindAsync(e => true)).ToList();

                // Both filters run in memory on the full collection, so paging is applied only
                // after filtering.
                if (type.HasValue)
                    channels = channels.Where(e => e.ChannelType == type.Value).ToList();

                if (isActive.HasValue)
                    channels = channels.Where(e => e.IsActive == isActive.Value).ToList();

                // Page 3 with pageSize 20 skips 40 and takes up to 20, giving items 41 to 60 of
                // the filtered list. A page below 1 makes the skip negative, which Skip treats as
                // zero, so the first page is returned.
                return channels.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error listing sales channels: page={Page}, type={Type}, isActive={IsActive}", page, type, isActive);
                return new List<TorroZo.Common.Platform.Biz.Sales.SalesChannel>();
            }
        }

        public async Task<TorroZo.Common.Platform.Biz.Sales.SalesChannel?> CreateAsync(TorroZo.Common.Platform.Biz.Sales.SalesChannel channel)
        {
            try
            {
                await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .InsertOneAsync(channel);
                // Returns the instance that was passed in, not a copy read back from the
                // collection.
                return channel;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error creating sales channel: {Name}", channel.Name);
                return null;
            }
        }

        public async Task<bool> UpdateAsync(TorroZo.Common.Platform.Biz.Sales.SalesChannel channel)
        {
            try
            {
                // Replaces the whole document whose Id matches channel.Id, and returns whatever
                // ReplaceOneAsync reports.
                return await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .ReplaceOneAsync(e => e.Id == channel.Id, channel);
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error updating sales channel: {Id}", channel.Id);
                return false;
            }
        }

        public async Task<bool> DeleteAsync(string id)
        {
            try
            {
                await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .DeleteOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
                // True means only that the delete call completed without throwing, not that a
                // matching document existed.
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error deleting sales channel: {Id}", id);
                return false;
            }
        }

        public async Task<int> CountAsync()
        {
            try
            {
                // Counts by reading every document into a list rather than asking the store for a
                // count.
                return (await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .FindAsync(e => true)).ToList().Count;
            }
            catch
            {
                // Errors are swallowed without logging, so a failure looks the same as an empty
                // collection.
                return 0;
            }
        }

        public async Task<decimal> TotalRevenueAsync()
        {
            try
            {
                var channels = (await DbCentre.GetMongoDbCollection<TorroZo.Common.Platform.Biz.Sales.SalesChannel>("enhanced_sales_channels")
                    .FindAsync(e => true)).ToList();
                // Sums TotalRevenue over all channels regardless of type or active state; an empty
                // collection gives 0.
                return channels.Sum(e => e.TotalRevenue);
            }
            catch
            {
                return 0;
            }
        }
    }
}
