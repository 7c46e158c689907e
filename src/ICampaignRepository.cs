/*
 * Storage contract for campaigns, implemented by CampaignRepository; ListAsync pages from 1 and
 * filters by optional search, type and status strings.
 */
using TorroZo.Biz.Campaigns;

namespace TorroZo.Data.Platform;

public interface ICampaignRepository
{
    Task<Campaign> GetByIdAsync(string id);
    Task<List<Campaign>> ListAsync(int page = 1, int pageSize = 20, string search = null, string type = null, string status = null);
    Task<Campaign> CreateAsync(Campaign campaign);
    Task<bool> UpdateAsync(Campaign campaign);
    Task<bool> DeleteAsync(string id);
}
