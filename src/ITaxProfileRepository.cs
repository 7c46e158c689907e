/*
 * Declares create, read, update and delete access to tax profiles, found by profile id or tenant
 * id; lookups and creation return nullable results.
 */
using TorroZo.Biz.Tax;

namespace TorroZo.Data.Platform;

public interface ITaxProfileRepository
{
    Task<TaxProfile?> GetByIdAsync(string id);
    Task<TaxProfile?> GetByTenantIdAsync(string tenantId);
    Task<TaxProfile?> CreateAsync(TaxProfile profile);
    Task<bool> UpdateAsync(TaxProfile profile);
    Task<bool> DeleteAsync(string id);
}
