/*
 * Reads and writes campaign analytics records in the platform database, scoping every query by
 * owner merchant id. The lookups filter by one campaign, several campaigns, or a merchant's
 * records within optional period bounds. UpsertAsync stamps ids and times before replacing or
 * inserting the whole record.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Marketing;

public class CampaignAnalyticsRepository : PlatformDbRepository
{
    public CampaignAnalyticsRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Matching on merchant as well as campaign means another merchant's campaign id finds nothing.
    /// </summary>
    public async Task<CampaignAnalytics?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
        => await DbCentre.CampaignAnalytics
            .Where(a => a.CampaignId == campaignId && a.OwnerMerchantId == merchantId)
            .FetchAsync();

    /// <summary>
    /// An empty id list matches nothing, and campaigns without analytics are simply absent, so the
    /// result may be shorter than the input.
    /// </summary>
    public async Task<List<CampaignAnalytics>> GetByCampaignIdsAsync(
        List<DbObjectId> campaignIds,
        DbObjectId merchantId)
        => await DbCentre.CampaignAnalytics
            .Where(a => campaignIds.Contains(a.CampaignId) && a.OwnerMerchantId == merchantId)
            .ToListAsync();

    public async Task<List<CampaignAnalytics>> GetByMerchantAsync(
        DbObjectId merchantId,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        var query = DbCentre.CampaignAnalytics
            .Where(a => a.OwnerMerchantId == merchantId);

        // Bounds apply to whole periods: a record spanning either bound is excluded.
        if (startDate.HasValue)
            query = query.Where(a => a.PeriodStartUtc >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(a => a.PeriodEndUtc <= endDate.Value);

        return await query.ToListAsync();
    }

    public async Task<CampaignAnalytics> UpsertAsync(CampaignAnalytics analytics)
    {
        // Only new records get an id and creation time; existing ones keep CreatedOnUtc.
        if (analytics.Id.IsNullOrEmpty())
        {
            analytics.Id = DbObjectId.NewId();
            analytics.CreatedOnUtc = DateTime.UtcNow;
        }
        analytics.UpdatedOnUtc = DateTime.UtcNow;
        // Every save forces the status back to Active.
        analytics.Status = TorroZo.EntityStatus.Active;
        // Replaces the stored record with this object, or inserts it when none exists.
        await DbCentre.CampaignAnalytics.ReplaceAsync(analytics, upsert: true);
        return analytics;
    }
}
