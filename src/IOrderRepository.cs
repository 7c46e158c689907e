/*
 * Storage contract for orders, with lookups by id or order number, CRUD, and a paged listing
 * filtered by an optional customer id and a nullable OrderStatus.
 */
using TorroZo.Restme;
using TorroZo.Biz.Orders;

namespace TorroZo.Data.Platform;

public interface IOrderRepository
{
    Task<Order> GetByIdAsync(string id);
    Task<Order> GetByOrderNumberAsync(string orderNumber);
    Task<List<Order>> ListAsync(int page = 1, int pageSize = 20, string customerId = null, OrderStatus? status = null);
    Task<Order> CreateAsync(Order order);
    Task<bool> UpdateAsync(Order order);
    Task<bool> DeleteAsync(string id);
}
