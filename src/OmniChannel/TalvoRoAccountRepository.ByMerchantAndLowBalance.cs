/*
 * Reads accounts from the DbCentre.TalvoRoAccounts collection in three ways: all accounts of one
 * merchant, accounts at or below their low-balance threshold, and the summed available balance.
 * The two later methods take an optional merchant id and query every merchant when it is null or
 * empty. Each method wraps any failure in an InvalidOperationException that keeps the original as
 * its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel
{
    /// <summary>
    /// Repository implementation for Sterling account management using MongoDB collections.
    /// </summary>
    public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
    {
        /// <summary>Gets all sterling accounts for a specific merchant.</summary>
        public async Task<TalvoRoAccountCollection> GetByMerchantAsync(DbObjectId merchantId)
        {
            try
            {
                // An empty id returns an empty collection without querying, unlike the other
                // methods, where an empty id drops the merchant filter.
                if (merchantId.IsNullOrEmpty())
                {
                    return new TalvoRoAccountCollection();
                }

                // Newest accounts come first, ordered by CreatedOnUtc.
                var accounts = await DbCentre.TalvoRoAccounts
                    .Where(a => a.MerchantId == merchantId)
                    .OrderByDescending(a => a.CreatedOnUtc)
                    .ToListAsync();

                var result = new TalvoRoAccountCollection();
                if (accounts != null && accounts.Any())
                {
                    result.AddRange(accounts);
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get accounts by merchant: {ex.Message}", ex);
            }
        }

        /// <summary>Gets accounts with low balance (below threshold).</summary>
        public async Task<TalvoRoAccountCollection> GetLowBalanceAccountsAsync(DbObjectId? merchantId = null)
        {
            try
            {
                // Equality counts as low, so a balance of 100 against a threshold of 100
                // qualifies; inactive accounts are excluded.
                var query = DbCentre.TalvoRoAccounts
                    .Where(a => a.AvailableBalance <= a.LowBalanceThreshold && a.IsActive == true);

                if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                {
                    query = query.Where(a => a.MerchantId == merchantId.Value);
                }

                // Largest shortfall first: threshold 100 with balance 40 (shortfall 60) comes
                // before threshold 50 with balance 30 (shortfall 20).
                var accounts = await query.OrderByDescending(a => (a.LowBalanceThreshold - a.AvailableBalance))
                    .ToListAsync();

                var result = new TalvoRoAccountCollection();
                if (accounts != null && accounts.Any())
                {
                    result.AddRange(accounts);
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get low balance accounts: {ex.Message}", ex);
            }
        }

        /// <summary>Gets total available balance across all accounts.</summary>
        public async Task<decimal> GetTotalAvailableBalanceAsync(DbObjectId? merchantId = null)
        {
            try
            {
                // The always-true filter only gives a query to append the merchant filter to;
                // inactive accounts are included in the total.
                var query = DbCentre.TalvoRoAccounts.Where(_ => true);

                if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                {
                    query = query.Where(a => a.MerchantId == merchantId.Value);
                }

                var accounts = await query.ToListAsync();
                // The sum is taken in memory over every loaded account, and yields 0 when none
                // match.
                return accounts?.Sum(a => a.AvailableBalance) ?? 0m;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get total available balance: {ex.Message}", ex);
            }
        }
    }
}
