/*
 * Holds aggregate balance figures for a set of accounts as settable properties with no calculation
 * of its own, so whatever fills it decides how the totals relate.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public class AccountBalanceStatistics
{
    public decimal TotalBalance { get; set; }
    public decimal TotalAvailableBalance { get; set; }
    public decimal TotalPendingBalance { get; set; }
    public decimal TotalReservedBalance { get; set; }
    public decimal AverageBalance { get; set; }
    public decimal MedianBalance { get; set; }
    public int LowBalanceAccounts { get; set; }
    public int HighBalanceAccounts { get; set; }
    
    /// <summary>
    /// Starts as an empty dictionary rather than null, so per-type totals can be added without
    /// creating it first.
    /// </summary>
    public Dictionary<TalvoRoAccountType, decimal> BalanceByAccountType { get; set; } = new();
}
