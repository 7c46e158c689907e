/*
 * Storage contract for merchants, with lookups by id or email, CRUD, and a paged listing filtered
 * by optional search text and a nullable MerchantStatus.
 */
using TorroZo.Restme;
using TorroZo.Biz.Merchants;

namespace TorroZo.Data.Platform;

public interface IMerchantRepository
{
    Task<Merchant> GetByIdAsync(string id);
    Task<Merchant> GetByEmailAsync(string email);
    Task<List<Merchant>> ListAsync(int page = 1, int pageSize = 20, string search = null, MerchantStatus? status = null);
    Task<Merchant> CreateAsync(Merchant merchant);
    Task<bool> UpdateAsync(Merchant merchant);
    Task<bool> DeleteAsync(string id);
}
