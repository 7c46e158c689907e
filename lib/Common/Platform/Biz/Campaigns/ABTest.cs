namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>An A/B test run on one of a merchant's campaigns.</summary>
public class ABTest
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId CampaignId { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
