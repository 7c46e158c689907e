/*
 * Declares asynchronous tenant storage: lookup by id, paged listing with optional search, create,
 * update and delete.
 */
using TorroZo.Biz.Tenant;

namespace TorroZo.Data.Platform;

public interface ITenantRepository
{
    Task<Tenant?> GetByIdAsync(string id);
    Task<List<Tenant>> ListAsync(int page = 1, int pageSize = 20, string? search = null);
    Task<Tenant> CreateAsync(Tenant tenant);
    Task<bool> UpdateAsync(Tenant tenant);
    Task<bool> DeleteAsync(string id);
}
