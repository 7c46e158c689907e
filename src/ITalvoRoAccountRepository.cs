/*
 * Storage contract for TalvoRoAccount records, with CRUD and a paged listing filtered by optional
 * owner id and owner type. It also moves decimal amounts into and out of a wallet chosen by name,
 * and reports an account balance.
 */
using TorroZo.Restme;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform;

public interface ITalvoRoAccountRepository
{
    Task<TalvoRoAccount> GetByIdAsync(string id);
    Task<List<TalvoRoAccount>> ListAsync(int page = 1, int pageSize = 20, string ownerId = null, string ownerType = null);
    Task<TalvoRoAccount> CreateAsync(TalvoRoAccount account);
    Task<bool> UpdateAsync(TalvoRoAccount account);
    Task<bool> DeleteAsync(string id);
    Task<bool> AddToWalletAsync(string accountId, string walletName, decimal amount);
    Task<bool> WithdrawFromWalletAsync(string accountId, string walletName, decimal amount);
    Task<decimal> GetBalanceAsync(string accountId);
}
