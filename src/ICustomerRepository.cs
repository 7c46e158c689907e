/*
 * Storage contract for customers, with CRUD, a paged search listing, and a lookup by email
 * alongside the lookup by id.
 */
using TorroZo.Common.Platform.Biz.Customers;

namespace TorroZo.Data.Platform;

public interface ICustomerRepository
{
    Task<Customer> GetByIdAsync(string id);
    Task<Customer> GetByEmailAsync(string email);
    Task<List<Customer>> ListAsync(int page = 1, int pageSize = 20, string search = null);
    Task<Customer> CreateAsync(Customer customer);
    Task<bool> UpdateAsync(Customer customer);
    Task<bool> DeleteAsync(string id);
}
