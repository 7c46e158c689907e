/*
 * Declares the asynchronous storage contract for sales channels: load one by identifier, list
 * those matching a query object, and create, update or delete one.
 */
using System.Threading.Tasks;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.Biz.Sales;

public interface ISalesChannelRepository
{
    Task<SalesChannel> GetSalesChannelAsync(DbObjectId salesChannelId);
    Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelQuery salesChannelQuery);
    Task<SalesChannel> CreateSalesChannelAsync(SalesChannel salesChannel);
    Task<SalesChannel> UpdateSalesChannelAsync(SalesChannel salesChannel);
    Task<bool> DeleteSalesChannelAsync(DbObjectId salesChannelId);
}
