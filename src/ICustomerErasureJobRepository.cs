/*
 * Declares storage for customer erasure jobs, found by request id or job id, listed per customer,
 * created and updated with success flags.
 */
using TorroZo.Biz.Customers;

namespace TorroZo.Data.Platform;

public interface ICustomerErasureJobRepository
{
    /// <summary>
    /// Only member that takes a tenant id.
    /// </summary>
    void BindTenant(string tenantId);
    Task<CustomerErasureJob?> GetByRequestIdAsync(string requestId);
    Task<CustomerErasureJob?> GetByIdAsync(string id);
    Task<List<CustomerErasureJob>> ListByCustomerAsync(string customerId);
    Task<bool> CreateAsync(CustomerErasureJob job);
    Task<bool> UpdateAsync(CustomerErasureJob job);
    Task<string?> MarkLostTenantJobFailedAsync(string jobId);
}
