/*
 * Stores, queries and changes TalvoRo accounts in the DbCentre.TalvoRoAccounts collection through
 * the MongoDB driver. Creates, updates and bulk edits write the whole account document with
 * ReplaceAsync. Balance operations instead send server-side increments, guarded by filters that
 * check the balance still covers the amount. Bulk methods loop over the single-account methods,
 * one document per call. Every method except the constructor catches any exception, including its
 * own argument checks, and rethrows it as an InvalidOperationException whose message starts with a
 * description of the failed operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel
{
    /// <summary>
    /// Repository for OmniChannel Account operations
    /// </summary>
    public partial class TalvoRoAccountRepository : 
        PlatformDbRepository,
        ITalvoRoAccountRepository
    {
        #region Constructor
        
        public TalvoRoAccountRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }
        
        #endregion
        
        #region Core CRUD Operations
        
        /// <summary>
        /// Fills in the fields a new account needs before writing it, and returns the same instance
        /// the caller passed in, now carrying those values.
        /// </summary>
        public async Task<TalvoRoAccount> CreateAsync(TalvoRoAccount account)
        {
            try
            {
                if (account is null)
                    throw new ArgumentNullException(nameof(account));
                
                // A caller-supplied Id is kept, so a document that already exists under that Id is
                // replaced rather than a new one added.
                if (account.Id.IsNullOrEmpty())
                    account.Id = DbObjectId.NewId();
                
                // Status and CreatedOnUtc are always overwritten here, whatever the caller set;
                // UpdateAsync leaves both untouched.
                account.Status = EntityStatus.Active;
                account.CreatedOnUtc = DateTime.UtcNow;
                
                await DbCentre.TalvoRoAccounts.ReplaceAsync(account, true);
                
                return account;
            }
            catch (Exception ex)
            {
                // The argument exceptions thrown above also land here, so callers see
                // InvalidOperationException, with the original as InnerException, rather than
                // ArgumentException.
                throw new InvalidOperationException($"Failed to create TalvoRo account: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Writes the whole document as given. Any field the caller did not load or set is stored
        /// as it is on this object, not merged with the stored copy.
        /// </summary>
        public async Task<TalvoRoAccount> UpdateAsync(TalvoRoAccount account)
        {
            try
            {
                if (account is null)
                    throw new ArgumentNullException(nameof(account));
                
                if (account.Id.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty for update operation", nameof(account));
                
                await DbCentre.TalvoRoAccounts.ReplaceAsync(account, true);
                
                return account;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to update TalvoRo account: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Returns every account, newest CreatedOnUtc first. An empty store gives an empty
        /// collection rather than null.
        /// </summary>
        public async Task<TalvoRoAccountCollection> GetAllAsync()
        {
            try
            {
                var accounts = await DbCentre.TalvoRoAccounts
                    .OrderByDescending(a => a.CreatedOnUtc)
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
                throw new InvalidOperationException($"Failed to get all TalvoRo accounts: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Filters, sorts and pages accounts in memory. Every filter left null is skipped, and the
        /// filters that are set combine with AND.
        /// </summary>
        public async Task<TalvoRoAccountCollection> GetAccountsAsync(
            DbObjectId? merchantId = null,
            TalvoRoAccountType? accountType = null,
            bool? isActive = null,
            bool? hasLowBalance = null,
            decimal? minBalance = null,
            decimal? maxBalance = null,
            bool? autoRechargeEnabled = null,
            DateTime? lastUsedBefore = null,
            int page = 1,
            int pageSize = 50,
            string? sortBy = null,
            string? sortDirection = null)
        {
            try
            {
                // The whole collection is read before any filter runs, so the cost grows with the
                // total number of accounts, not with the page size.
                var accounts = await DbCentre.TalvoRoAccounts.ToListAsync();
                
                IEnumerable<TalvoRoAccount> filteredAccounts = accounts;
                
                // Apply filters
                if (merchantId.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.MerchantId == merchantId.Value);
                }
                
                if (accountType.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.AccountType == accountType.Value);
                }
                
                if (isActive.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.IsActive == isActive.Value);
                }
                
                // Passing false behaves like null: no filter. It does not select accounts above
                // their threshold. An account whose balance equals its threshold counts as low.
                if (hasLowBalance.HasValue && hasLowBalance.Value)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.AvailableBalance <= a.LowBalanceThreshold);
                }
                
                if (minBalance.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.AvailableBalance >= minBalance.Value);
                }
                
                if (maxBalance.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.AvailableBalance <= maxBalance.Value);
                }
                
                if (autoRechargeEnabled.HasValue)
                {
                    filteredAccounts = filteredAccounts.Where(a => a.AutoTopUpEnabled == autoRechargeEnabled.Value);
                }
                
                if (lastUsedBefore.HasValue)
                {
                    // LastTransactionUtc is nullable, and a lifted comparison with null is false,
                    // so accounts that have never transacted are excluded by this filter.
                    filteredAccounts = filteredAccounts.Where(a => a.LastTransactionUtc < lastUsedBefore.Value);
                }
                
                // Apply sorting
                var sortedAccounts = filteredAccounts;
                if (!string.IsNullOrWhiteSpace(sortBy))
                {
                    // sortBy is matched case-insensitively, and any unknown key falls back to
                    // CreatedOnUtc. Only "asc", in any case, sorts ascending; a null or other
                    // direction sorts descending. On "lastused" ascending, never-used accounts
                    // (null) come first.
                    sortedAccounts = sortBy.ToLowerInvariant() switch
                    {
                        "balance" => sortDirection?.ToLowerInvariant() == "asc" 
                            ? sortedAccounts.OrderBy(a => a.AvailableBalance)
                            : sortedAccounts.OrderByDescending(a => a.AvailableBalance),
                        "name" => sortDirection?.ToLowerInvariant() == "asc"
                            ? sortedAccounts.OrderBy(a => a.AccountName)
                            : sortedAccounts.OrderByDescending(a => a.AccountName),
                        "lastused" => sortDirection?.ToLowerInvariant() == "asc"
                            ? sortedAccounts.OrderBy(a => a.LastTransactionUtc)
                            : sortedAccounts.OrderByDescending(a => a.LastTransactionUtc),
                        _ => sortDirection?.ToLowerInvariant() == "asc"
                            ? sortedAccounts.OrderBy(a => a.CreatedOnUtc)
                            : sortedAccounts.OrderByDescending(a => a.CreatedOnUtc)
                    };
                }
                else
                {
                    // With no sortBy, the order matches GetAllAsync: newest created first.
                    sortedAccounts = sortedAccounts.OrderByDescending(a => a.CreatedOnUtc);
                }
                
                // Apply pagination
                var paginatedAccounts = sortedAccounts
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .ToList();
                
                // The page slice skips (page - 1) * pageSize items. For example, page 3 with
                // pageSize 50 skips 100 and takes items 101–150. A page of 0 or below gives a
                // negative skip, which Enumerable.Skip treats as zero, so the first page comes
                // back.
                var collection = new TalvoRoAccountCollection();
                if (paginatedAccounts.Any())
                {
                    collection.AddRange(paginatedAccounts);
                }
                
                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get TalvoRo accounts: {ex.Message}", ex);
            }
        }
        
        #endregion
        
        #region Specialized Query Methods
        
        /// <summary>
        /// When several accounts share the merchant and type, the most recently created one is
        /// returned. No match gives null.
        /// </summary>
        public async Task<TalvoRoAccount?> GetByMerchantAndTypeAsync(DbObjectId merchantId, TalvoRoAccountType accountType)
        {
            try
            {
                return await DbCentre.TalvoRoAccounts
                    .Where(a => a.MerchantId == merchantId && a.AccountType == accountType)
                    .OrderByDescending(a => a.CreatedOnUtc)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get account by merchant and type: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Returns all accounts of one type, newest first. Unlike GetAccountsAsync, the filtering
        /// is done in the query sent to the database.
        /// </summary>
        public async Task<TalvoRoAccountCollection> GetByTypeAsync(TalvoRoAccountType accountType)
        {
            try
            {
                var accounts = await DbCentre.TalvoRoAccounts
                    .Where(a => a.AccountType == accountType)
                    .OrderByDescending(a => a.CreatedOnUtc)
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
                throw new InvalidOperationException($"Failed to get accounts by type: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Both IsActive and Status must agree here. GetAccountsAsync's isActive filter checks only
        /// IsActive, so the two can return different sets.
        /// </summary>
        public async Task<TalvoRoAccountCollection> GetActiveAccountsAsync()
        {
            try
            {
                var accounts = await DbCentre.TalvoRoAccounts
                    .Where(a => a.IsActive == true && a.Status == EntityStatus.Active)
                    .OrderByDescending(a => a.CreatedOnUtc)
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
                throw new InvalidOperationException($"Failed to get active accounts: {ex.Message}", ex);
            }
        }
        
        #endregion

        #region Financial Operations
        
        /// <summary>
        /// Counts every document regardless of IsActive or Status.
        /// </summary>
        public async Task<long> GetTotalAccountsCountAsync()
        {
            try
            {
                return await DbCentre.TalvoRoAccounts.CountAsync();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get total accounts count: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Uses the same condition as GetActiveAccountsAsync, so this count matches the size of
        /// that list.
        /// </summary>
        public async Task<long> GetActiveAccountsCountAsync()
        {
            try
            {
                return await DbCentre.TalvoRoAccounts
                    .Where(a => a.IsActive == true && a.Status == EntityStatus.Active)
                    .CountAsync();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get active accounts count: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Loads all accounts and groups them in memory. A type with no accounts has no key in the
        /// result rather than a zero entry.
        /// </summary>
        public async Task<Dictionary<TalvoRoAccountType, int>> GetAccountsCountByTypeAsync()
        {
            try
            {
                var accounts = await DbCentre.TalvoRoAccounts.ToListAsync();
                
                return accounts?.GroupBy(a => a.AccountType)
                             ?.ToDictionary(g => g.Key, g => g.Count()) ?? 
                       new Dictionary<TalvoRoAccountType, int>();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get accounts count by type: {ex.Message}", ex);
            }
        }
        #endregion

        #region Analytics & Reporting
        
        /// <summary>
        /// Builds the result from fields already stored on the account document. The account must
        /// exist, otherwise the not-found exception is rethrown wrapped like any other failure.
        /// </summary>
        public async Task<AccountUsageAnalytics> GetAccountUsageAnalyticsAsync(DbObjectId accountId, DateTime? fromDate = null, DateTime? toDate = null)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    throw new InvalidOperationException("Account not found");
                
                return new AccountUsageAnalytics
                {
                    TotalUsage = account.LifetimeUsage,
                    AverageMonthlyUsage = account.CurrentMonthUsage,
                    LastUsageDate = account.LastTransactionUtc ?? DateTime.MinValue,
                    TotalTransactions = 0,
                    AverageTransactionSize = 0m,
                    UsageByType = new Dictionary<TalvoRoUsageType, decimal>(),
                    DailyUsage = new Dictionary<DateTime, decimal>(),
                    TopUsageCategories = new List<string>(),
                    PeakUsageDay = 0m
                };
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get account usage analytics: {ex.Message}", ex);
            }
        }

        #endregion

        #region Account Operations
        
        /// <summary>
        /// Sets the three balances to absolute values through a read followed by a whole-document
        /// write, not by server-side increments. Pending and reserved default to zero, so omitting
        /// them resets them.
        /// </summary>
        public async Task<bool> UpdateAccountBalanceAsync(DbObjectId accountId, decimal availableBalance, decimal pendingBalance = 0m, decimal reservedBalance = 0m)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    return false;
                
                // A missing account returns false above; it never reaches this point.
                account.AvailableBalance = availableBalance;
                account.PendingBalance = pendingBalance;
                account.ReservedBalance = reservedBalance;
                
                // Failures inside UpdateAsync arrive here already wrapped, so they are wrapped a
                // second time.
                await UpdateAsync(account);
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to update account balance: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Adds to the available balance only. Reserved and pending balances and usage counters are
        /// left unchanged.
        /// </summary>
        public async Task<bool> AddFundsAsync(DbObjectId accountId, decimal amount, string? transactionReference = null)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                // Zero and negative amounts are rejected, so this method cannot be used to debit.
                if (amount <= 0)
                    throw new ArgumentException("Amount must be positive", nameof(amount));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    return false;
                
                // Added on the server ($inc), so concurrent top-ups and charges all count.
                var result = await DbCentre.TalvoRoAccounts
                    .Where(a => a.Id == accountId)
                    .UpdateAsync(u => u.Inc(a => a.AvailableBalance, amount));
                // The earlier read only lets a missing account return false without a write. An
                // account deleted between that read and this update also gives MatchedCount 0 and
                // false.
                return result.MatchedCount > 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to add funds to account: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Moves funds from available to reserved. It returns false without writing when the
        /// account is missing or short.
        /// </summary>
        public async Task<bool> ReserveFundsAsync(DbObjectId accountId, decimal amount, string? reservationReference = null)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                if (amount <= 0)
                    throw new ArgumentException("Amount must be positive", nameof(amount));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    return false;
                
                // This check uses the value read a moment ago; it saves a write, while the
                // server-side filter below makes the final decision.
                if (account.AvailableBalance < amount)
                    return false;
                
                // Moving the amount between the two balances keeps their sum unchanged. Reserving
                // 20 from 100 available gives 80 available and 20 reserved. The move runs on the
                // server only while the available balance still covers it, so a concurrent change
                // is kept and a reserve that it leaves short returns false.
                var result = await DbCentre.TalvoRoAccounts
                    .Where(a => a.Id == accountId && a.AvailableBalance >= amount)
                    .UpdateAsync(u => u.Inc(a => a.AvailableBalance, -amount).Inc(a => a.ReservedBalance, amount));
                return result.MatchedCount > 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to reserve funds in account: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Reverses ReserveFundsAsync: it moves the amount from reserved back to available, leaving
        /// their sum unchanged. For example, releasing 20 from 20 reserved and 80 available gives 0
        /// and 100.
        /// </summary>
        public async Task<bool> ReleaseReservedFundsAsync(DbObjectId accountId, decimal amount, string? reservationReference = null)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                if (amount <= 0)
                    throw new ArgumentException("Amount must be positive", nameof(amount));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    return false;
                
                // Releasing more than is reserved returns false; no partial release is made.
                if (account.ReservedBalance < amount)
                    return false;
                
                // As in ReserveFundsAsync, the move runs on the server while the reserve covers it.
                var result = await DbCentre.TalvoRoAccounts
                    .Where(a => a.Id == accountId && a.ReservedBalance >= amount)
                    .UpdateAsync(u => u.Inc(a => a.ReservedBalance, -amount).Inc(a => a.AvailableBalance, amount));
                return result.MatchedCount > 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to release reserved funds: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Takes the whole amount from a single balance, never split across the two. It also adds
        /// the amount to both usage counters and stamps LastTransactionUtc.
        /// </summary>
        public async Task<bool> ChargeAccountAsync(DbObjectId accountId, decimal amount, string? description = null)
        {
            try
            {
                if (accountId.IsNullOrEmpty())
                    throw new ArgumentException("Account ID cannot be null or empty", nameof(accountId));
                
                if (amount <= 0)
                    throw new ArgumentException("Amount must be positive", nameof(amount));
                
                var account = await GetByIdAsync(accountId);
                if (account == null)
                    return false;
                
                // Charge reserved funds first, then available funds. The charge runs on the server
                // only while the balance it takes from still covers it, so concurrent charges and
                // top-ups all count and never overdraw; a charge that a concurrent one leaves
                // short returns false.
                var charge = DbCentre.TalvoRoAccounts.Where(a => a.Id == accountId);
                Expression<Func<TalvoRoAccount, decimal>> balance;
                // The balance is chosen from the snapshot just read. With 30 reserved and 100
                // available, a charge of 20 takes reserved (leaving 10), while a charge of 50
                // skips reserved and takes available (leaving 50).
                if (account.ReservedBalance >= amount)
                {
                    charge = charge.Where(a => a.ReservedBalance >= amount);
                    // An expression tree rather than a delegate, because the driver must turn it
                    // into a field name for the increment.
                    balance = a => a.ReservedBalance;
                }
                else if (account.AvailableBalance >= amount)
                {
                    charge = charge.Where(a => a.AvailableBalance >= amount);
                    balance = a => a.AvailableBalance;
                }
                else
                {
                    // With 30 reserved and 40 available, a charge of 50 fails even though the
                    // total is 70, since amounts are never split.
                    return false; // Insufficient funds
                }
                
                // Update usage tracking
                var result = await charge.UpdateAsync(u => u.Inc(balance, -amount)
                    .Inc(a => a.CurrentMonthUsage, amount)
                    .Inc(a => a.LifetimeUsage, amount)
                    .Set(a => a.LastTransactionUtc, DateTime.UtcNow));
                // If the chosen balance no longer covers the amount at update time, nothing
                // matches and false is returned. The other balance is not tried as a fallback.
                return result.MatchedCount > 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to charge account: {ex.Message}", ex);
            }
        }
        #endregion
        
        #region Bulk Operations
        
        /// <summary>
        /// Replaces each given account in list order, one call per document, so a failure partway
        /// through leaves the earlier replacements stored. An empty list returns true without
        /// writing.
        /// </summary>
        public async Task<bool> UpdateMultipleAccountsAsync(List<TalvoRoAccount> accounts)
        {
            try
            {
                if (accounts?.Any() == false)
                    return true;
                
                // Update each account individually
                foreach (var account in accounts)
                {
                    await DbCentre.TalvoRoAccounts.ReplaceAsync(account, true);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to update multiple accounts: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Reads and rewrites each account in turn. Ids that find no account are skipped silently,
        /// and true is returned whether or not any account matched.
        /// </summary>
        public async Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> accountIds, bool isActive)
        {
            try
            {
                if (accountIds?.Any() == false)
                    return true;
                
                // Update each account's active status individually
                foreach (var accountId in accountIds)
                {
                    // Each iteration is a separate read and replace, so n ids cost up to 2n round
                    // trips.
                    var account = await GetByIdAsync(accountId);
                    if (account != null)
                    {
                        account.IsActive = isActive;
                        await UpdateAsync(account);
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to bulk update active status: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Tops up each eligible account by its own AutoTopUpAmount through AddFundsAsync, so each
        /// top-up is a server-side increment.
        /// </summary>
        public async Task<bool> BulkProcessAutoRechargeAsync()
        {
            try
            {
                // Get all accounts eligible for auto-recharge
                var eligibleAccounts = await GetAccountsEligibleForAutoRechargeAsync();
                
                // Process auto-recharge for each eligible account
                foreach (var account in eligibleAccounts)
                {
                    // An AutoTopUpAmount of zero or less makes AddFundsAsync throw. That ends the
                    // loop and surfaces wrapped from this method, while accounts already topped up
                    // keep their funds. A false return for a vanished account is ignored.
                    var topUpAmount = account.AutoTopUpAmount;
                    await AddFundsAsync(account.Id, topUpAmount, "Auto-recharge");
                }
                
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to bulk process auto-recharge: {ex.Message}", ex);
            }
        }
        #endregion
    }
}
