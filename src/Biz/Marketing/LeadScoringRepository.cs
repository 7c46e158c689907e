/*
 * Saves and reads three kinds of marketing records (lead scores, scoring rules and nurturing
 * campaigns) through collections on the base repository's DbCentre. Every read, list and delete
 * filters on the owning merchant id, so results are limited to that merchant's records. Create
 * methods give a record a new id and creation time only when its id is empty, stamp the update
 * time, then upsert. Update methods stamp the time and replace without upsert. List methods apply
 * optional filters, count the filtered set, then fetch one page of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>
/// MongoDB repository for Lead Scoring operations
/// </summary>
public class LeadScoringRepository : PlatformDbRepository
{
    public LeadScoringRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    #region Lead Score Operations

    /// <summary>
    /// Get lead score by lead ID and merchant ID
    /// </summary>
    public async Task<LeadScore?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId)
    {
        // Matches on the lead id rather than the score's own id, so this returns the one score
        // kept for that lead under that merchant, or null when there is none.
        return await DbCentre
            .LeadScores
            .Where(s => s.LeadId == leadId && s.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// Create or update lead score
    /// </summary>
    public async Task<LeadScore> CreateOrUpdateLeadScoreAsync(LeadScore score)
    {
        // The update time is stamped on every save. A new record's creation time comes from a
        // separate clock read, so the two values can differ slightly.
        score.UpdatedOnUtc = DateTime.UtcNow;

        // An empty id marks a new record. A record that already has an id keeps whatever creation
        // time the caller's object carries.
        if (score.Id == DbObjectId.Empty)
        {
            score.Id = DbObjectId.NewId();
            score.CreatedOnUtc = DateTime.UtcNow;
        }

        // The upsert inserts when no document has this id and otherwise replaces the whole stored
        // document. The same object, now carrying its id and times, is returned.
        await DbCentre.LeadScores.ReplaceAsync(score, useUpsert: true);
        return score;
    }

    #endregion

    #region Lead Scoring Rule Operations

    /// <summary>
    /// Create a new scoring rule
    /// </summary>
    public async Task<LeadScoringRule> CreateRuleAsync(LeadScoringRule rule)
    {
        // Same create pattern as scores, except that the creation time is set before the update
        // time.
        if (rule.Id == DbObjectId.Empty)
        {
            rule.Id = DbObjectId.NewId();
            rule.CreatedOnUtc = DateTime.UtcNow;
        }

        rule.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.LeadScoringRules.ReplaceAsync(rule, useUpsert: true);
        return rule;
    }

    /// <summary>
    /// Get scoring rule by ID
    /// </summary>
    public async Task<LeadScoringRule?> GetRuleByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await DbCentre
            .LeadScoringRules
            .Where(r => r.Id == id && r.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// List scoring rules for a merchant with filtering and pagination
    /// </summary>
    public async Task<(List<LeadScoringRule> Rules, int TotalCount)> ListRulesAsync(
        DbObjectId merchantId,
        ScoreCategory? category = null,
        bool? isActive = null,
        int page = 1,
        int pageSize = 20)
    {
        var query = DbCentre
            .LeadScoringRules
            .Where(r => r.OwnerMerchantId == merchantId);

        if (category.HasValue)
        {
            query = query.Where(r => r.Category == category.Value);
        }

        if (isActive.HasValue)
        {
            query = query.Where(r => r.IsActive == isActive.Value);
        }

        // The count is taken before paging, so TotalCount covers every match and not just the
        // returned page. It is narrowed from the driver's count to int.
        var totalCount = (int)await query.CountAsync();

        // Pages start at 1. For example, page 3 with pageSize 20 skips 40 rules and returns the
        // 41st to 60th in ascending Priority order.
        var rules = await query
            .OrderBy(r => r.Priority)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (rules, totalCount);
    }

    /// <summary>
    /// Update scoring rule
    /// </summary>
    public async Task<LeadScoringRule> UpdateRuleAsync(LeadScoringRule rule)
    {
        rule.UpdatedOnUtc = DateTime.UtcNow;

        // With upsert off, only an existing document is replaced. No id is assigned here, so the
        // caller must pass the stored record's id.
        await DbCentre.LeadScoringRules.ReplaceAsync(rule, useUpsert: false);
        return rule;
    }

    /// <summary>
    /// Delete scoring rule
    /// </summary>
    public async Task<bool> DeleteRuleAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre
            .LeadScoringRules
            .Where(r => r.Id == id && r.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // True only when a rule matching both ids was removed. It is false when nothing matched,
        // including an id owned by another merchant.
        return result.DeletedCount > 0;
    }

    #endregion

    #region Lead Nurturing Campaign Operations

    /// <summary>
    /// Create a new nurturing campaign
    /// </summary>
    public async Task<LeadNurturingCampaign> CreateCampaignAsync(LeadNurturingCampaign campaign)
    {
        if (campaign.Id == DbObjectId.Empty)
        {
            campaign.Id = DbObjectId.NewId();
            campaign.CreatedOnUtc = DateTime.UtcNow;
        }

        campaign.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.LeadNurturingCampaigns.ReplaceAsync(campaign, useUpsert: true);
        return campaign;
    }

    /// <summary>
    /// Get campaign by ID
    /// </summary>
    public async Task<LeadNurturingCampaign?> GetCampaignByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await DbCentre
            .LeadNurturingCampaigns
            .Where(c => c.Id == id && c.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// List campaigns for a merchant with filtering and pagination
    /// </summary>
    public async Task<(List<LeadNurturingCampaign> Campaigns, int TotalCount)> ListCampaignsAsync(
        DbObjectId merchantId,
        CampaignStatus? status = null,
        int page = 1,
        int pageSize = 20)
    {
        var query = DbCentre
            .LeadNurturingCampaigns
            .Where(c => c.OwnerMerchantId == merchantId);

        if (status.HasValue)
        {
            query = query.Where(c => c.Status == status.Value);
        }

        var totalCount = (int)await query.CountAsync();

        // Campaigns are paged newest first by creation time, using the same skip arithmetic as the
        // rule list.
        var campaigns = await query
            .OrderByDescending(c => c.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (campaigns, totalCount);
    }

    /// <summary>
    /// Update campaign
    /// </summary>
    public async Task<LeadNurturingCampaign> UpdateCampaignAsync(LeadNurturingCampaign campaign)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;

        // Like rule updates, this replaces only an existing campaign and relies on the caller's
        // id.
        await DbCentre.LeadNurturingCampaigns.ReplaceAsync(campaign, useUpsert: false);
        return campaign;
    }

    /// <summary>
    /// Delete campaign
    /// </summary>
    public async Task<bool> DeleteCampaignAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre
            .LeadNurturingCampaigns
            .Where(c => c.Id == id && c.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // Reports whether a campaign matching both the id and the merchant was removed.
        return result.DeletedCount > 0;
    }

    #endregion
}
