namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>One merchant's usage total among the highest.</summary>
public class TopUsageAccount
{
    public DbObjectId MerchantId { get; set; }

    public decimal TotalUsage { get; set; }

    public int EventCount { get; set; }

    public decimal AverageEventAmount { get; set; }
}
