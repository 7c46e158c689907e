/*
 * A merchant's figures for one campaign over the period from PeriodStartUtc to PeriodEndUtc,
 * stored in "campaign_analytics" with a status and creation and update times.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A campaign's figures for one period.</summary>
[DbCollection("campaign_analytics")]
public class CampaignAnalytics
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId CampaignId { get; set; }

    public DateTime PeriodStartUtc { get; set; }

    public DateTime PeriodEndUtc { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
