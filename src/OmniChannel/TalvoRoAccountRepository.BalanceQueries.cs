using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// MongoDB implementation of TalvoRo account repository operations
/// Provides data access layer for sterling account management in OmniChannel system
/// </summary>
public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    #region Balance Management Queries

    /// <summary>
    /// Gets sterling accounts within a specified balance range
    /// </summary>
    /// <param name="minBalance">Minimum balance threshold</param>
    /// <param name="maxBalance">Maximum balance threshold</param>
    /// <param name="merchantId">Optional merchant ID to filter by specific merchant</param>
    /// <returns>Collection of accounts within the balance range</returns>
    public async Task<TalvoRoAccountCollection> GetAccountsByBalanceRangeAsync(
        decimal minBalance, 
        decimal maxBalance, 
        DbObjectId? merchantId = null)
    {
        try
        {
            // Both bounds are inclusive; if minBalance exceeds maxBalance no account can match and
            // an empty collection comes back.
            var query = DbCentre.TalvoRoAccounts
                .Where(a => a.AvailableBalance >= minBalance && a.AvailableBalance <= maxBalance);
            
            // A null or empty merchant id leaves the query unfiltered, so accounts of every
            // merchant are returned.
            if (merchantId is not null && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId);
            }
            
            // Highest available balance comes first.
            var accounts = await query.OrderByDescending(a => a.AvailableBalance).ToListAsync();
            var collection = new TalvoRoAccountCollection();
            if (accounts != null && accounts.Any())
            {
                collection.AddRange(accounts);
            }

            return collection;
        }
        catch (Exception ex)
        {
            // Any failure, including one from the driver, surfaces as InvalidOperationException
            // with the original kept as the inner exception.
            throw new InvalidOperationException($"Failed to get accounts by balance range: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets the count of sterling accounts for a specific merchant
    /// </summary>
    /// <param name="merchantId">Merchant ID to get count for</param>
    /// <returns>Count of accounts for the merchant</returns>
    public async Task<long> GetAccountsCountByMerchantAsync(DbObjectId merchantId)
    {
        try
        {
            // An empty id returns 0 without querying rather than counting accounts that have no
            // merchant.
            if (merchantId.IsNullOrEmpty())
                return 0;
            
            return await DbCentre.TalvoRoAccounts
                .Where(a => a.MerchantId == merchantId)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts count by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets accounts that are eligible for auto-recharge (auto-top-up enabled and below threshold)
    /// </summary>
    /// <returns>Collection of accounts eligible for auto-recharge</returns>
    public async Task<TalvoRoAccountCollection> GetAccountsEligibleForAutoRechargeAsync()
    {
        try
        {
            // An account sitting exactly at its threshold qualifies. Ordering by the shortfall
            // puts the most depleted first: threshold 100 and balance 20 (shortfall 80) precede
            // threshold 50 and balance 40 (shortfall 10).
            var accounts = await DbCentre.TalvoRoAccounts
                .Where(a => a.IsActive == true && 
                           a.AutoTopUpEnabled == true &&
                           a.AvailableBalance <= a.AutoTopUpThreshold)
                .OrderByDescending(a => a.AutoTopUpThreshold - a.AvailableBalance)
                .ToListAsync();
            var collection = new TalvoRoAccountCollection();
            if (accounts != null && accounts.Any())
            {
                collection.AddRange(accounts);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts eligible for auto-recharge: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets active accounts that need attention (low balance or pending balance above half the available balance)
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of accounts requiring attention</returns>
    public async Task<TalvoRoAccountCollection> GetAccountsRequiringAttentionAsync(DbObjectId? merchantId = null)
    {
        try
        {
            // Either condition flags an account. With available 100, a pending amount of 51
            // qualifies but 50 does not. With available zero or negative, any pending amount above
            // that product qualifies.
            var query = DbCentre.TalvoRoAccounts
                .Where(a => a.IsActive == true)
                .Where(a => a.AvailableBalance <= a.LowBalanceThreshold || 
                            a.PendingBalance > a.AvailableBalance * 0.5m);
            
            if (merchantId is not null && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId);
            }
            
            // Newest accounts come first, not the most urgent ones.
            var accounts = await query.OrderByDescending(a => a.CreatedOnUtc).ToListAsync();
            var collection = new TalvoRoAccountCollection();
            if (accounts != null && accounts.Any())
            {
                collection.AddRange(accounts);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts requiring attention: {ex.Message}", ex);
        }
    }

    #endregion
}
