/*
 * Adds up available, pending and reserved balances over stored accounts, optionally for one
 * merchant, by loading the matching accounts into memory and summing them.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

public partial class TalvoRoAccountRepository : PlatformDbRepository, ITalvoRoAccountRepository
{
    public async Task<decimal> GetTotalBalanceAsync(DbObjectId? merchantId = default)
    {
        try
        {
            var query = DbCentre.TalvoRoAccounts.Where(_ => true);

            // A missing or empty merchant id skips this filter, so every account is counted.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(a => a.MerchantId == merchantId.Value);
            
            var accounts = await query.ToListAsync();
            
            // No matching accounts gives a total of zero.
            return accounts?.Sum(a => 
                a.AvailableBalance + a.PendingBalance + a.ReservedBalance
            ) ?? 0m;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total balance: {ex.Message}", ex);
        }
    }
}
