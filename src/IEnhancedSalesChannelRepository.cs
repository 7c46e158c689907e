/*
 * Storage contract for sales channels, with CRUD and a paged listing filtered by an optional
 * nullable channel type and active flag. It also offers aggregate count and total revenue queries.
 */
using TorroZo.Restme;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface IEnhancedSalesChannelRepository
{
    Task<SalesChannel> GetByIdAsync(string id);
    Task<List<SalesChannel>> ListAsync(int page = 1, int pageSize = 20, SalesChannelType? type = null, bool? isActive = null);
    Task<SalesChannel> CreateAsync(SalesChannel channel);
    Task<bool> UpdateAsync(SalesChannel channel);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync();
    Task<decimal> TotalRevenueAsync();
}
