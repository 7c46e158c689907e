namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A merchant's subscription change requests counted by status and by change type.</summary>
public class ChangeRequestStatistics
{
    public int TotalRequests { get; set; }

    public int PendingRequests { get; set; }

    public int CompletedRequests { get; set; }

    public int CancelledRequests { get; set; }

    public int FailedRequests { get; set; }

    public int TotalUpgrades { get; set; }

    public int TotalDowngrades { get; set; }
}
