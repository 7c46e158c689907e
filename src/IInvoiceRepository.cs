/*
 * Storage contract for invoices, with CRUD and a paged listing filtered by an optional customer id
 * and status string.
 */
using TorroZo.Biz.Finance;

namespace TorroZo.Data.Platform;

public interface IInvoiceRepository
{
    Task<Invoice> GetByIdAsync(string id);
    Task<List<Invoice>> ListAsync(int page = 1, int pageSize = 20, string customerId = null, string status = null);
    Task<Invoice> CreateAsync(Invoice invoice);
    Task<bool> UpdateAsync(Invoice invoice);
    Task<bool> DeleteAsync(string id);
}
