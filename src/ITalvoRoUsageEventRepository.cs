/*
 * Storage contract for TalvoRoUsageEvent records, with no update call. It offers a paged listing
 * by optional account id and event type, plus a per-account total spent.
 */
using TorroZo.Restme;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface ITalvoRoUsageEventRepository
{
    Task<TalvoRoUsageEvent> GetByIdAsync(string id);
    Task<List<TalvoRoUsageEvent>> ListAsync(int page = 1, int pageSize = 20, string accountId = null, string eventType = null);
    Task<TalvoRoUsageEvent> CreateAsync(TalvoRoUsageEvent evt);
    Task<bool> DeleteAsync(string id);
    Task<decimal> TotalSpentAsync(string accountId);
}
