/*
 * Stores and reads sales channels through the platform database's SalesChannels collection. Every
 * method builds its query from the collection with Where filters and then runs one async fetch,
 * insert, update or delete. The list query adds each filter only when its field is set, then sorts
 * and pages the results.
 */
using System.Linq.Expressions;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Sales;

public class SalesChannelRepository : PlatformDbRepository, ISalesChannelRepository
{
    public SalesChannelRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Matches on Id alone, and the nullable result is the caller's signal that no channel has that
    /// id.
    /// </summary>
    public async Task<SalesChannel?> GetSalesChannelAsync(DbObjectId salesChannelId)
    {
        return await DbCentre.SalesChannels.Where(sc => sc.Id == salesChannelId).FetchAsync();
    }

    public async Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery salesChannelQuery)
    {
        var query = DbCentre.SalesChannels;

        if (salesChannelQuery.MerchantId.IsNotNullOrEmpty())
        {
            query = query.Where(sc => sc.OwnerMerchantId == salesChannelQuery.MerchantId);
        }

        if (salesChannelQuery.Type.HasValue)
        {
            query = query.Where(sc => sc.ChannelType == salesChannelQuery.Type.Value);
        }

        if (salesChannelQuery.IsActive.HasValue)
        {
            query = query.Where(sc => sc.IsActive == salesChannelQuery.IsActive.Value);
        }

        // Name is the only sort field honoured; any other field name falls back to ascending by
        // name. The order turns descending when "desc" appears anywhere in the string, so "name
        // desc" sorts Z to A.
        var sort = salesChannelQuery.Sort.IsNullOrEmpty() ? "name asc" : salesChannelQuery.Sort;
        var sortField = sort.Split(' ')[0];
        var sortDesc = sort.Contains("desc");

        if (sortField == "name")
        {
            query = sortDesc ? query.OrderByDescending(sc => sc.Name) : query.OrderBy(sc => sc.Name);
        }
        else
        {
            query = query.OrderBy(sc => sc.Name);
        }

        // PageIndex counts from zero, so PageIndex 2 with PageSize 20 skips 40 channels and
        // returns at most 20.
        var channels = await query.Skip(salesChannelQuery.PageIndex * salesChannelQuery.PageSize)
                                 .Take(salesChannelQuery.PageSize)
                                 .ToListAsync();

        var result = new SalesChannelCollection();
        result.AddRange(channels);
        return result;
    }

    public async Task<SalesChannel> CreateSalesChannelAsync(SalesChannel salesChannel)
    {
        await DbCentre.SalesChannels.InsertAsync(salesChannel);
        // Returns the same instance that was passed in after it is inserted.
        return salesChannel;
    }

    public async Task<SalesChannel?> UpdateSalesChannelAsync(SalesChannel salesChannel)
    {
        // Only these four fields are overwritten. The argument is returned whether or not any
        // document matched the id.
        await DbCentre.SalesChannels.Where(sc => sc.Id == salesChannel.Id)
                      .UpdateAsync(builder => builder
                                              .Set(sc => sc.Name, salesChannel.Name)
                                              .Set(sc => sc.Description, salesChannel.Description)
                                              .Set(sc => sc.IsActive, salesChannel.IsActive)
                                              .Set(sc => sc.ModifiedOnUtc, salesChannel.ModifiedOnUtc)
                                 );
        return salesChannel;
    }

    public async Task<bool> DeleteSalesChannelAsync(DbObjectId salesChannelId)
    {
        var result = await DbCentre.SalesChannels.Where(sc => sc.Id == salesChannelId).DeleteManyAsync();
        // Returns true when at least one document with the id was removed.
        return result.DeletedCount > 0;
    }
}
