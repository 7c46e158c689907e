/*
 * Declares asynchronous role storage with lookup by id, by a single name or by a batch of names,
 * plus listing, create, update and delete.
 */
using TorroZo.Biz.Roles;
using System.Threading;

namespace TorroZo.Data.Platform;

public interface IRoleRepository
{
    Task<Role?> GetByIdAsync(string id);
    Task<Role?> GetByNameAsync(string name);
    /// <summary>
    /// Only this lookup takes a tenant id and a cancellation token.
    /// </summary>
    Task<List<Role>> GetByNamesAsync(string tenantId, IEnumerable<string> names, CancellationToken cancellationToken = default);
    Task<List<Role>> ListAsync(int page = 1, int pageSize = 20, string? search = null);
    Task<Role> CreateAsync(Role role);
    Task<bool> UpdateAsync(Role role);
    Task<bool> DeleteAsync(string id);
}
