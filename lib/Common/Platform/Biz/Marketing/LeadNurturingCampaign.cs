/*
 * A merchant's lead-nurturing campaign. Its status uses this namespace's own four-value
 * CampaignStatus, which is separate from the six-value one in TorroZo.Biz.Campaigns.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A campaign that nurtures a merchant's leads.</summary>
public class LeadNurturingCampaign
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public CampaignStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum CampaignStatus
{
    Draft,
    Active,
    Paused,
    Completed
}
