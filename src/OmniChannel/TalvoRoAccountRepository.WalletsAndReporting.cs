/*
 * Extends the TalvoRo account repository with deletion, per-account wallet and threshold updates,
 * wallet checks and reporting queries over the account and usage-event collections. Single-account
 * methods look the record up with GetByIdAsync and write it back with UpdateAsync. Reporting
 * methods load matching documents and then filter, group, rank or sum them in memory. Each method
 * catches any exception and rethrows it as an InvalidOperationException whose message ends with
 * the inner message.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;


namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    #region Additional Repository Methods

    /// <summary>
    /// Returns true only when a document with this id was removed, so an unknown id yields false
    /// rather than an error.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId accountId)
    {
        try
        {
            if (accountId.IsNullOrEmpty())
            {
                // This ArgumentException is caught by the method's own catch block, so callers
                // receive an InvalidOperationException with it as the inner exception.
                throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
            }

            var result = await DbCentre.TalvoRoAccounts
                .Where(a => a.Id == accountId)
                .DeleteAsync();

            return result.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete TalvoRo account: {ex.Message}", ex);
        }
    }

    public async Task<bool> BulkUpdateLowBalanceThresholdsAsync(List<DbObjectId> accountIds, decimal threshold)
    {
        try
        {
            // A null or empty list returns true without touching the database.
            if (accountIds?.Any() != true)
            {
                return true; // Nothing to update
            }

            // Each account is loaded and saved on its own, with no transaction, so a failure
            // partway leaves earlier accounts already changed. Ids with no matching account are
            // skipped: for ids [A, B] where only A exists, A gets the threshold and the method
            // still returns true.
            foreach (var accountId in accountIds)
            {
                var account = await GetByIdAsync(accountId);
                if (account != null)
                {
                    account.LowBalanceThreshold = threshold;
                    await UpdateAsync(account);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update low balance thresholds: {ex.Message}", ex);
        }
    }

    public async Task<bool> UpdateWalletCredentialsAsync(DbObjectId accountId, Dictionary<string, string> credentials)
    {
        try
        {
            if (accountId.IsNullOrEmpty())
            {
                throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
            }

            // A missing account gives false, while an empty id throws, wrapped as above.
            var account = await GetByIdAsync(accountId);
            if (account == null)
            {
                return false;
            }

            await UpdateAsync(account);
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update wallet credentials: {ex.Message}", ex);
        }
    }

    public async Task<bool> ValidateWalletConfigurationAsync(DbObjectId accountId)
    {
        try
        {
            // An empty id gives false here instead of throwing as DeleteAsync does.
            if (accountId.IsNullOrEmpty())
            {
                return false;
            }

            var account = await GetByIdAsync(accountId);
            if (account == null || string.IsNullOrEmpty(account.WalletAddress))
            {
                return false;
            }

            // True only when both the wallet address and the encrypted private key are non-empty.
            return !string.IsNullOrEmpty(account.WalletAddress) && 
                   !string.IsNullOrEmpty(account.EncryptedPrivateKey);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to validate wallet configuration: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoAccountCollection> GetAccountsWithInvalidWalletsAsync()
    {
        try
        {
            // Loads every account and filters in memory, listing any account whose wallet address
            // or encrypted key is null or empty.
            var accounts = await DbCentre.TalvoRoAccounts.ToListAsync();
            
            var accountsWithInvalidWallets = accounts?.Where(a => 
                string.IsNullOrEmpty(a.WalletAddress) || 
                string.IsNullOrEmpty(a.EncryptedPrivateKey)
            ).ToList();
            
            var result = new TalvoRoAccountCollection();
            // The result is always a new collection, empty when nothing matches, never null.
            if (accountsWithInvalidWallets?.Any() == true)
            {
                result.AddRange(accountsWithInvalidWallets);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts with invalid wallets: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reloads the account and writes it back through UpdateAsync, returning false for an empty id
    /// or a missing account.
    /// </summary>
    public async Task<bool> RefreshWalletBalanceAsync(DbObjectId accountId)
    {
        try
        {
            if (accountId.IsNullOrEmpty())
            {
                return false;
            }

            var account = await GetByIdAsync(accountId);
            if (account == null)
            {
                return false;
            }

            await UpdateAsync(account);

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to refresh wallet balance: {ex.Message}", ex);
        }
    }

    public async Task<Dictionary<DbObjectId, List<TalvoRoAccount>>> GetAccountsGroupedByMerchantAsync()
    {
        try
        {
            var accounts = await DbCentre.TalvoRoAccounts.ToListAsync();
            // Groups all loaded accounts by MerchantId in memory, so each merchant key maps to a
            // list of its accounts, and an empty dictionary stands in when nothing was loaded.
            return accounts?.GroupBy(a => a.MerchantId)
                          .ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<DbObjectId, List<TalvoRoAccount>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts grouped by merchant: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoAccountCollection> SearchAccountsAsync(string searchTerm)
    {
        try
        {
            // A null, empty or whitespace-only term returns an empty collection without querying.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return new TalvoRoAccountCollection();
            }

            // Matches accounts whose MerchantName or WalletAddress contains the term, newest
            // CreatedOnUtc first.
            var accounts = await DbCentre.TalvoRoAccounts
                .Where(a => a.MerchantName.Contains(searchTerm) ||
                           a.WalletAddress.Contains(searchTerm) ||
                           a.MerchantName.Contains(searchTerm))
                .OrderByDescending(a => a.CreatedOnUtc)
                .ToListAsync();
                
            var result = new TalvoRoAccountCollection();
            if (accounts?.Any() == true)
            {
                result.AddRange(accounts);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to search accounts: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// With no dates, ranking is by lifetime usage across all time; with a from or to date, by the
    /// total cost of each account's usage events in that period, both ends inclusive.
    /// </summary>
    public async Task<TalvoRoAccountCollection> GetTopSpendingAccountsAsync(int count = 10, DateTime? fromDate = null, DateTime? toDate = null)
    {
        try
        {
            List<TalvoRoAccount> accounts;
            // Supplying either bound alone is enough to switch from lifetime ranking to
            // event-based ranking.
            if (fromDate.HasValue || toDate.HasValue)
            {
                // A null bound leaves that side of the period open, so only fromDate means
                // everything from that instant onward.
                var events = await DbCentre.TalvoRoUsageEvents
                    .Where(e => (fromDate == null || e.EventTimestamp >= fromDate.Value) &&
                                (toDate == null || e.EventTimestamp <= toDate.Value))
                    .ToListAsync();
                // Sums TotalCost per AccountId and keeps the ids of the top count groups in order.
                // Example: events A:5, B:3, A:4 with count 1 give totals A=9 and B=3, so ranked is
                // [A].
                var ranked = events.GroupBy(e => e.AccountId)
                    .OrderByDescending(g => g.Sum(e => e.TotalCost))
                    .Take(count)
                    .Select(g => g.Key)
                    .ToList();
                // The database returns matching accounts in no set order, so the next line
                // re-sorts them by position in the ranked list. Ranked ids with no account
                // document drop out, which can leave fewer than count results.
                var spenders = await DbCentre.TalvoRoAccounts.Where(a => ranked.Contains(a.Id)).ToListAsync();
                accounts = spenders.OrderBy(a => ranked.IndexOf(a.Id)).ToList();
            }
            else
            {
                // Without dates, the database sorts by the stored LifetimeUsage field and returns
                // the first count accounts.
                accounts = await DbCentre.TalvoRoAccounts
                    .OrderByDescending(a => a.LifetimeUsage)
                    .Take(count)
                    .ToListAsync();
            }
            
            var result = new TalvoRoAccountCollection();
            if (accounts?.Any() == true)
            {
                result.AddRange(accounts);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get top spending accounts: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoAccountCollection> GetAccountsWithPendingChargesAsync()
    {
        try
        {
            // Only strictly positive pending balances qualify; zero or negative are excluded.
            var accounts = await DbCentre.TalvoRoAccounts
                .Where(a => a.PendingBalance > 0)
                .ToListAsync();
            
            var result = new TalvoRoAccountCollection();
            if (accounts?.Any() == true)
            {
                result.AddRange(accounts);
            }
            
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get accounts with pending charges: {ex.Message}", ex);
        }
    }

    public async Task<object> GetBillingAnalyticsAsync(DateTime? fromDate = null, DateTime? toDate = null, DbObjectId? merchantId = null)
    {
        try
        {
            // A null merchantId matches every account; otherwise only that merchant's accounts are
            // loaded.
            var accounts = await DbCentre.TalvoRoAccounts
                .Where(a => merchantId == null || a.MerchantId == merchantId.Value)
                .ToListAsync();
            
            // Returns an anonymous object typed as object, so callers read its members by
            // reflection or serialization. Averages fall back to 0 because Average throws on an
            // empty sequence. High means above 1000 and low means below 100, so balances from 100
            // to 1000 count in neither; balances 50, 500 and 2000 give one high, one low and an
            // average of 850.
            return new
            {
                TotalAccounts = accounts.Count,
                TotalAvailableBalance = accounts.Sum(a => a.AvailableBalance),
                TotalPendingBalance = accounts.Sum(a => a.PendingBalance),
                TotalLifetimeSpending = accounts.Sum(a => a.LifetimeUsage),
                AverageAvailableBalance = accounts.Any() ? accounts.Average(a => a.AvailableBalance) : 0,
                AverageLifetimeSpending = accounts.Any() ? accounts.Average(a => a.LifetimeUsage) : 0,
                AccountsWithHighBalance = accounts.Count(a => a.AvailableBalance > 1000),
                AccountsWithLowBalance = accounts.Count(a => a.AvailableBalance < 100),
                NewestAccountActivity = new
                {
                    Transactions = 0,
                    TotalAmount = 0m,
                    AverageTransactionSize = 0m
                }
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get billing analytics: {ex.Message}", ex);
        }
    }

    #endregion
}
