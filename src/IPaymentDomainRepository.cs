/*
 * CRUD contract for the Biz.Payments Payment type, with a lookup by order id and a paged listing
 * filtered by an optional order or customer id.
 */
using TorroZo.Biz.Payments;

namespace TorroZo.Data.Platform;

public interface IPaymentDomainRepository
{
    Task<Payment> GetByIdAsync(string id);
    Task<List<Payment>> ListAsync(int page = 1, int pageSize = 20, string orderId = null, string customerId = null);
    Task<Payment> GetByOrderIdAsync(string orderId);
    Task<Payment> CreateAsync(Payment payment);
    Task<bool> UpdateAsync(Payment payment);
    Task<bool> DeleteAsync(string id);
}
