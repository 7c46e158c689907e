/*
 * Stores accounts in the MongoDB collection "talvoro_accounts" and provides lookup, paged listing,
 * create, replace and delete, plus per-wallet deposits, withdrawals and a balance read. Each
 * method fetches the collection from the DbCentre supplied through the base class and catches
 * every exception. Failures come back as null, false, an empty list or 0 instead of being thrown;
 * the account methods log them, but the wallet and balance methods do not. The wallet methods read
 * the account first, then send a server-side increment filtered by its Id.
 */
using System.Linq.Expressions;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.OmniChannel;

/// <summary>
/// Repository for TalvoRo accounts and their wallets
/// </summary>
public class TalvoRoAccountRepository : PlatformDbRepository<PlatformDb>, ITalvoRoAccountRepository
{
    public TalvoRoAccountRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    { }

    /// <summary>
    /// A failed lookup is logged and returns null, the same value a caller would see for a missing
    /// account.
    /// </summary>
    public async Task<TalvoRoAccount> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre
                                .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                                .FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching TalvoRo account by id: {Id}", id);
            return null;
        }
    }

    public async Task<List<TalvoRoAccount>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string ownerId = null,
        string ownerType = null)
    {
        try
        {
            // The whole collection is read into memory, and filtering and paging happen
            // afterwards, so each call's cost grows with the total number of accounts.
            var accounts = (await DbCentre
                                .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                                .FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(ownerId))
            {
                // OwnerId is compared by its string form, so ownerId must match that text exactly.
                accounts = accounts.Where(e => e.OwnerId.ToString() == ownerId).ToList();
            }

            if (!string.IsNullOrWhiteSpace(ownerType))
            {
                accounts = accounts.Where(e => e.OwnerType == ownerType).ToList();
            }

            // Paging runs after the filters, so pages count only matching accounts. For example,
            // page 3 with pageSize 20 skips 40 and returns items 41 to 60. With page 0 the skip is
            // -20, and LINQ Skip treats that as 0, so the first page is returned.
            var skip = (page - 1) * pageSize;
            return accounts.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing TalvoRo accounts: page={Page}, ownerId={OwnerId}", page, ownerId);
            return new List<TalvoRoAccount>();
        }
    }

    public async Task<TalvoRoAccount> CreateAsync(TalvoRoAccount account)
    {
        try
        {
            await DbCentre
                  .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                  .InsertOneAsync(account);
            // The same instance passed in is returned, not a reloaded copy.
            return account;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating TalvoRo account: {AccountNumber}", account.AccountNumber);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(TalvoRoAccount account)
    {
        try
        {
            // The stored document is replaced as a whole and matched by Id, so any field left
            // unset on the passed object is overwritten.
            return await DbCentre
                  .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                  .ReplaceOneAsync(e => e.Id == account.Id, account);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating TalvoRo account: {Id}", account.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre
                  .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                  .DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // True only means no exception occurred; the delete result is not checked, so an Id
            // that matches nothing also returns true.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting TalvoRo account: {Id}", id);
            return false;
        }
    }

    public async Task<bool> AddToWalletAsync(string accountId, string walletName, decimal amount)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts");
            var account = await collection
                                .FindOneAsync(e => e.Id == new DbObjectId(accountId));

            // A missing account returns false without any update being sent.
            if (account == null) return false;

            // The amount is added on the server ($inc), so concurrent updates to one account all
            // count; a missing wallet is created at zero first. The amount is added as given; the
            // sign of the amount is not checked.
            var result = await collection
                  .UpdateOneAsync(e => e.Id == account.Id,
                                  Builders<TalvoRoAccount>.Update.Inc(e => e.Wallets[walletName], amount)
                                                                 .Set(e => e.LastTransactionUtc, DateTime.UtcNow));
            // If the account is deleted between the read and the update, nothing matches and false
            // is returned.
            return result.MatchedCount > 0;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> WithdrawFromWalletAsync(string accountId, string walletName, decimal amount)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts");
            var account = await collection
                                .FindOneAsync(e => e.Id == new DbObjectId(accountId));

            // This check uses the snapshot just read. With a balance of 50, withdrawing 50 passes
            // and leaves 0, while withdrawing 60 returns false. A wallet name that is absent
            // always fails.
            if (account == null || !account.Wallets.ContainsKey(walletName) || account.Wallets[walletName] < amount)
            {
                return false;
            }

            // Taken off on the server only while the wallet still holds the amount, so a
            // concurrent withdrawal that leaves it short reports false.
            var result = await collection
                  .UpdateOneAsync(e => e.Id == account.Id && e.Wallets[walletName] >= amount,
                                  Builders<TalvoRoAccount>.Update.Inc(e => e.Wallets[walletName], -amount)
                                                                 .Set(e => e.LastTransactionUtc, DateTime.UtcNow));
            return result.MatchedCount > 0;
        }
        catch
        {
            return false;
        }
    }

    public async Task<decimal> GetBalanceAsync(string accountId)
    {
        try
        {
            var account = await DbCentre
                                .GetMongoDbCollection<TalvoRoAccount>("talvoro_accounts")
                                .FindOneAsync(e => e.Id == new DbObjectId(accountId));
            // Returns 0 for a missing account and for any error, so neither can be told apart from
            // an account whose balance is zero.
            return account?.TotalBalance ?? 0;
        }
        catch
        {
            return 0;
        }
    }
}
