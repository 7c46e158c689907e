/*
 * Returns one page of TalvoRo accounts matching optional filters, sorted by a chosen key. Each
 * filter argument left null is skipped, and the rest are combined with AND on a query that starts
 * by matching every account. The query is then ordered, paged and run once. The matches are
 * wrapped in a collection, and any failure is rethrown as InvalidOperationException.
 */
using TorroZo.Restme.MongoDb;
using TorroZo.Data;
using TorroZo.Common.Platform.OmniChannel;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    /// <inheritdoc />
    public async Task<TalvoRoAccountCollection> GetSterlingAccounts(
        DbObjectId? merchantId = null,
        TalvoRoAccountType? accountType = null,
        bool? isActive = null,
        decimal? minBalance = null,
        decimal? maxBalance = null,
        bool? autoRechargeEnabled = null,
        DateTime? lastUsedBefore = null,
        bool? hasLowBalance = null,
        int page = 1,
        int pageSize = 20,
        string? sortBy = null,
        string? sortDirection = "desc")
    {
        try
        {
            // Build the base query
            var query = DbCentre.TalvoRoAccounts.Where(_ => true);

            // Apply filters
            if (merchantId != null && merchantId.Value.IsNullOrEmpty() == false)
            {
                // A merchant id that is empty is treated the same as null, so no merchant filter
                // is applied.
                query = query.Where(a => a.MerchantId == merchantId.Value);
            }

            if (accountType.HasValue)
            {
                query = query.Where(a => a.AccountType == accountType.Value);
            }

            if (isActive.HasValue)
            {
                query = query.Where(a => a.IsActive == isActive.Value);
            }

            // Low balance filter
            if (hasLowBalance.HasValue && hasLowBalance.Value)
            {
                // Only true applies this filter; false behaves like null and does not select
                // accounts above their threshold.
                query = query.Where(a => a.AvailableBalance <= a.LowBalanceThreshold);
            }

            // Amount range filters
            if (minBalance.HasValue)
            {
                // Both balance bounds are inclusive, so if minBalance is greater than maxBalance,
                // no account can match.
                query = query.Where(a => a.AvailableBalance >= minBalance.Value);
            }

            if (maxBalance.HasValue)
            {
                query = query.Where(a => a.AvailableBalance <= maxBalance.Value);
            }

            // Auto-recharge filter
            if (autoRechargeEnabled.HasValue)
            {
                query = query.Where(a => a.AutoTopUpEnabled == autoRechargeEnabled.Value);
            }

            // Last used filter
            if (lastUsedBefore.HasValue)
            {
                // Accounts with no recorded transaction are excluded whenever this filter is set.
                query = query.Where(a => a.LastTransactionUtc.HasValue && a.LastTransactionUtc.Value < lastUsedBefore.Value);
            }

            // Apply sorting
            var isDescending = sortDirection?.ToLower() == "desc";
            // Any sortDirection other than "desc", including null, sorts ascending. An unknown or
            // null sortBy always sorts newest-first, whatever the direction.
            query = sortBy?.ToLower() switch
            {
                "name" => isDescending ? query.OrderByDescending(a => a.MerchantName) : query.OrderBy(a => a.MerchantName),
                "balance" => isDescending ? query.OrderByDescending(a => a.AvailableBalance) : query.OrderBy(a => a.AvailableBalance),
                "createdon" => isDescending ? query.OrderByDescending(a => a.CreatedOnUtc) : query.OrderBy(a => a.CreatedOnUtc),
                _ => query.OrderByDescending(a => a.CreatedOnUtc)
            };

            // Apply pagination
            var skip = Math.Max(0, (page - 1) * pageSize);
            // For example, page 3 with pageSize 20 skips 40 rows. A page of 0 or less is clamped
            // to the first page.
            var accounts = await query.Skip(skip).Take(pageSize).ToListAsync();

            var collection = new TalvoRoAccountCollection();
            if (accounts != null && accounts.Any())
            {
                collection.AddRange(accounts);
            }

            // When nothing matches, the collection is returned empty rather than null.
            return collection;
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException($"Failed to get accounts with filters: {ex.Message}", ex);
        }
    }
}
