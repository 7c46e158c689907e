/*
 * Read-and-create contract for the Finance Payment type, with a paged listing by optional invoice
 * id.
 */
using TorroZo.Biz.Finance;

namespace TorroZo.Data.Platform;

public interface IPaymentRepository
{
    Task<Payment> GetByIdAsync(string id);
    Task<List<Payment>> ListAsync(int page = 1, int pageSize = 20, string invoiceId = null);
    Task<Payment> CreateAsync(Payment payment);
}
