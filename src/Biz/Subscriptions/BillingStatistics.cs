/*
 * Plain container for billing counts and revenue totals.
 */
namespace TorroZo.Data.Platform.Biz.Subscriptions;

public class BillingStatistics
{
    public int TotalBillings { get; set; }
    public int SuccessfulBillings { get; set; }
    public int FailedBillings { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// Stored as set; nothing here derives it from TotalRevenue or TotalBillings.
    /// </summary>
    public decimal AverageTransactionValue { get; set; }
}
