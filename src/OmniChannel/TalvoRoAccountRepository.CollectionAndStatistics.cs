/*
 * Reads merchant accounts from the account store, either as a filtered, sorted and paged list or
 * as balance totals worked out in memory. GetCollectionAsync adds each optional filter to one
 * query, passes it to ApplySortingToAccountQuery, then pages it. GetAccountBalanceStatisticsAsync
 * loads every matching account and totals them with LINQ. Both methods rethrow any failure as an
 * InvalidOperationException, with the original exception kept as the inner exception.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb.Extensions;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    /// <summary>
    /// Filters left null are skipped, and the ones given must all match. Results are paged with a
    /// 1-based page number.
    /// </summary>
    public async Task<TalvoRoAccountCollection> GetCollectionAsync(
        DbObjectId? merchantId = null,
        TalvoRoAccountType? accountType = null,
        bool? isActive = null,
        decimal? minBalance = null,
        decimal? maxBalance = null,
        bool? autoRechargeEnabled = null,
        DateTime? lastUsedBefore = null,
        bool? hasLowBalance = null,
        string? sortBy = null,
        string? sortDirection = null,
        int page = 1,
        int pageSize = 50)
    {
        try
        {
            // An always-true predicate gives an unfiltered query that later filters can be added
            // to.
            IMongoQuery<TalvoRoAccount> query = DbCentre.TalvoRoAccounts.Where(a => true);

            // Apply filters
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where<TalvoRoAccount>(a => a.MerchantId == merchantId.Value);

            if (accountType.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.AccountType == accountType.Value);

            if (isActive.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.IsActive == isActive.Value);

            if (minBalance.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.AvailableBalance >= minBalance.Value);

            if (maxBalance.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.AvailableBalance <= maxBalance.Value);

            if (autoRechargeEnabled.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.AutoTopUpEnabled == autoRechargeEnabled.Value);

            // Accounts never used (null LastTransactionUtc) count as last used before the cutoff.
            if (lastUsedBefore.HasValue)
                query = query.Where<TalvoRoAccount>(a => a.LastTransactionUtc == null || a.LastTransactionUtc < lastUsedBefore.Value);

            // Only true adds a filter; false is treated the same as null and does not select
            // accounts above their threshold. An account whose balance equals its threshold counts
            // as low.
            if (hasLowBalance == true)
                query = query.Where<TalvoRoAccount>(a => a.AvailableBalance <= a.LowBalanceThreshold);

            // Apply sorting
            query = ApplySortingToAccountQuery(query, sortBy, sortDirection);

            // Apply pagination
            int skip = page > 1 ? (page - 1) * pageSize : 0;
            var items = await query.Skip(skip).Take(pageSize).ToListAsync();

            var collection = new TalvoRoAccountCollection();
            // A null result still gives an empty collection instead of null.
            if (items != null)
                collection.AddRange(items);
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get account collection: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Orders by the keys GetAccountsAsync knows: "balance", "name", "lastused", else creation date.
    /// Only "asc" (any letter case) sorts ascending.
    /// </summary>
    private static IMongoQuery<TalvoRoAccount> ApplySortingToAccountQuery(
        IMongoQuery<TalvoRoAccount> query, string? sortBy, string? sortDirection)
    {
        // A null or unrecognised direction sorts descending.
        var ascending = sortDirection?.ToLowerInvariant() == "asc";
        return sortBy?.ToLowerInvariant() switch
        {
            "balance" => ascending ? query.OrderBy(a => a.AvailableBalance) : query.OrderByDescending(a => a.AvailableBalance),
            "name" => ascending ? query.OrderBy(a => a.AccountName) : query.OrderByDescending(a => a.AccountName),
            "lastused" => ascending ? query.OrderBy(a => a.LastTransactionUtc) : query.OrderByDescending(a => a.LastTransactionUtc),
            _ => ascending ? query.OrderBy(a => a.CreatedOnUtc) : query.OrderByDescending(a => a.CreatedOnUtc)
        };
    }

    /// <summary>
    /// A null or empty merchantId covers accounts across all merchants. Every matching account is
    /// loaded into memory before the totals are computed.
    /// </summary>
    public async Task<AccountBalanceStatistics> GetAccountBalanceStatisticsAsync(DbObjectId? merchantId = null)
    {
        try
        {
            IMongoQuery<TalvoRoAccount> query = DbCentre.TalvoRoAccounts.Where(a => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where<TalvoRoAccount>(a => a.MerchantId == merchantId.Value);

            var accounts = await query.ToListAsync();

            // An empty result returns default statistics. Without this early return, Average and
            // the median lookup would fail on an empty list.
            if (accounts != null && !accounts.Any())
                return new AccountBalanceStatistics();

            // TotalBalance adds available, pending and reserved balances together. The average,
            // the low and high counts and the per-type totals use only AvailableBalance. Both the
            // low and high comparisons include their boundary value.
            var statistics = new AccountBalanceStatistics
            {
                TotalBalance = accounts.Sum(a => a.AvailableBalance + a.PendingBalance + a.ReservedBalance),
                TotalAvailableBalance = accounts.Sum(a => a.AvailableBalance),
                TotalPendingBalance = accounts.Sum(a => a.PendingBalance),
                TotalReservedBalance = accounts.Sum(a => a.ReservedBalance),
                AverageBalance = accounts.Average(a => a.AvailableBalance),
                LowBalanceAccounts = accounts.Count(a => a.AvailableBalance <= a.LowBalanceThreshold),
                HighBalanceAccounts = accounts.Count(a => a.AvailableBalance >= 1000m),
                BalanceByAccountType = accounts.GroupBy(a => a.AccountType)
                                               .ToDictionary(g => g.Key, g => g.Sum(a => a.AvailableBalance))
            };

            // Calculate median balance
            var sortedBalances = accounts.Select(a => a.AvailableBalance).OrderBy(b => b).ToList();
            var count = sortedBalances.Count;
            // With an even count, the median is the mean of the two middle values: 10, 20, 30, 40
            // gives (20 + 30) / 2 = 25. With an odd count, it is the middle value: 10, 20, 30
            // gives index 1, which is 20.
            statistics.MedianBalance = count % 2 == 0
                ? (sortedBalances[count / 2 - 1] + sortedBalances[count / 2]) / 2
                : sortedBalances[count / 2];

            return statistics;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get account balance statistics: {ex.Message}", ex);
        }
    }
}
