using TorroZo.Restme;
using TorroZo.Biz.OmniChannel;

namespace TorroZo.Data.Platform;

/// <summary>
/// Filters are typed and nullable; null means the filter is not applied.
/// </summary>
public interface IEnhancedSalesChannelRepository
{
    Task<EnhancedSalesChannel> GetByIdAsync(string id);
    Task<List<EnhancedSalesChannel>> ListAsync(int page = 1, int pageSize = 20, SalesChannelType? type = null, bool? isActive = null);
    Task<EnhancedSalesChannel> CreateAsync(EnhancedSalesChannel channel);
    Task<bool> UpdateAsync(EnhancedSalesChannel channel);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync();
    /// <summary>
    /// Returns one decimal total across all channels.
    /// </summary>
    Task<decimal> TotalRevenueAsync();
}
