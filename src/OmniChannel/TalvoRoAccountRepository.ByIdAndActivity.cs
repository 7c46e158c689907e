/*
 * Reads TalvoRo account records from the platform database: a single account by id, accounts with
 * a positive pending balance, accounts with transactions since a given date, and a summary of
 * balances and account types. Each method builds a query on DbCentre.TalvoRoAccounts, optionally
 * narrows it by merchant, and runs it asynchronously. Any failure is rethrown as
 * InvalidOperationException, with the original exception kept as the inner exception.
 */
using TorroZo;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    public async Task<TalvoRoAccount?> GetByIdAsync(DbObjectId accountId)
    {
        try
        {
            // A null or empty id returns null without touching the database.
            if (accountId.IsNullOrEmpty())
                return null;

            return await DbCentre.TalvoRoAccounts
                .Where(a => a.Id == accountId)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            // The original message is copied into the new message, so logs show the cause even
            // when the inner exception is not printed.
            throw new InvalidOperationException(
                $"Failed to get TalvoRo account by ID: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoAccountCollection> GetAccountsWithUnapprovedTransactionsAsync()
    {
        try
        {
            // Find accounts that have pending charges/usage
            var accounts = await DbCentre.TalvoRoAccounts
                .Where(a => a.PendingBalance > 0)
                .OrderByDescending(a => a.PendingBalance)
                .ToListAsync();

            // A null or empty query result gives an empty collection, never null, so callers can
            // iterate without a null check.
            var result = new TalvoRoAccountCollection();
            if (accounts is not null && accounts.Any())
            {
                result.AddRange(accounts);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to get accounts with pending charges: {ex.Message}", ex);
        }
    }

    public async Task<TalvoRoAccountCollection> GetAccountsWithRecentActivityAsync(
        DateTime sinceDate,
        DbObjectId? merchantId = null)
    {
        try
        {
            // Accounts with no LastTransactionUtc are excluded. The comparison is inclusive, so a
            // last transaction exactly at sinceDate counts as recent.
            IMongoQuery<TalvoRoAccount> query = DbCentre.TalvoRoAccounts
                .Where(a => 
                    a.LastTransactionUtc.HasValue && 
                    a.LastTransactionUtc.Value >= sinceDate);

            // The merchant filter applies only when an id is given and is not empty; otherwise
            // accounts from every merchant are returned.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            // Results are sorted newest first by last transaction time.
            var accounts = await query.OrderByDescending(a => a.LastTransactionUtc).ToListAsync();

            var result = new TalvoRoAccountCollection();
            if (accounts is not null && accounts.Any())
            {
                result.AddRange(accounts);
            }
            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to get accounts with recent activity: {ex.Message}", ex);
        }
    }

    public async Task<object> GetBillingAnalyticsAsync(
        DbObjectId? merchantId,
        DateTime? fromDate,
        DateTime? toDate)
    {
        try
        {
            // Where(_ => true) starts a query that matches every account but is already an
            // IMongoQuery, so the optional merchant filter can be chained onto it.
            IMongoQuery<TalvoRoAccount> query = DbCentre.TalvoRoAccounts
                .Where(_ => true);

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            // All matching accounts are loaded into memory, and the aggregates below are computed
            // client-side.
            var accounts = await query.ToListAsync();

            // Example: three accounts with AvailableBalance 10, 20 and 30 give TotalBalance 60 and
            // AverageBalance 20. With no accounts, the counts and sums are zero and the average
            // falls back to 0 instead of throwing. Dates are formatted as yyyy-MM-dd.
            return new
            {
                TotalAccounts = accounts?.Count ?? 0,
                ActiveAccounts = accounts?.Count(a => a.IsActive) ?? 0,
                TotalBalance = accounts?.Sum(a => a.AvailableBalance) ?? 0m,
                TotalUsage = accounts?.Sum(a => a.LifetimeUsage) ?? 0m,
                AverageBalance = accounts?.Any() == true ? accounts.Average(a => a.AvailableBalance) : 0m,
                AccountsByType = accounts?.GroupBy(a => a.AccountType)
                    .ToDictionary(g => g.Key.ToString(), g => g.Count()) ?? new Dictionary<string, int>(),
                DateRange = new
                {
                    From = fromDate?.ToString("yyyy-MM-dd"),
                    To = toDate?.ToString("yyyy-MM-dd"),
                    GeneratedAt = DateTime.UtcNow
                }
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to get billing analytics: {ex.Message}", ex);
        }
    }
}
