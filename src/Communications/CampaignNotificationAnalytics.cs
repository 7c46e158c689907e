/*
 * Holds one campaign's notification counts with rate values that are set separately, not computed
 * from the counts here.
 */
namespace TorroZo.Data.Platform.Communications;

public class CampaignNotificationAnalytics
{
    public DbObjectId CampaignId { get; set; }

    public int TotalSent { get; set; }

    public int TotalDelivered { get; set; }

    public int TotalRead { get; set; }

    public int TotalClicked { get; set; }

    public decimal DeliveryRate { get; set; }

    public decimal OpenRate { get; set; }

    public decimal ClickRate { get; set; }
}
