/*
 * Stores and retrieves order documents in the "orders" collection, which each method gets from the
 * base repository's DbCentre. It supports lookup by id or order number, paged and filtered
 * listing, insert, replace and delete. Every method wraps its work in a try/catch that logs
 * through AppConfig and returns a fallback (null, an empty list or false) instead of throwing, so
 * callers must check results rather than catch exceptions. String ids are turned into DbObjectId
 * values inside the queries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.Biz.Orders;

public class OrderRepository : PlatformDbRepository<PlatformDb>, IOrderRepository
{
    public OrderRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Returns null when the lookup throws, so a null result does not by itself mean the order is
    /// absent.
    /// </summary>
    public async Task<TorroZo.Biz.Orders.Order> GetByIdAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            return await collection.FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching order by id: {Id}", new object[] { id });
            return null;
        }
    }

    public async Task<TorroZo.Biz.Orders.Order> GetByOrderNumberAsync(string orderNumber)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            return await collection.FindOneAsync(e => e.OrderNumber == orderNumber);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching order by order number: {OrderNumber}", new object[] { orderNumber });
            return null;
        }
    }

    /// <summary>
    /// Each filter is optional: customerId applies only when it is non-blank and status only when
    /// it has a value. On any exception an empty list is returned, which looks the same as a query
    /// with no matches.
    /// </summary>
    public async Task<System.Collections.Generic.List<TorroZo.Biz.Orders.Order>> ListAsync(int page = 1, int pageSize = 20, string customerId = null, TorroZo.OrderStatus? status = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            // Loads the whole collection into memory, so the filtering and paging below run
            // client-side over every order.
            var items = (await collection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(customerId))
            {
                var custId = new DbObjectId(customerId);
                items = items.Where(e => e.CustomerId == custId).ToList();
            }
            if (status.HasValue)
            {
                items = items.Where(e => e.Status == status.Value).ToList();
            }

            // page is 1-based: page 3 with pageSize 20 skips 40 and returns items 41 to 60. Page 0
            // gives a skip of -20, which Skip treats as zero, so it behaves like page 1.
            var skip = (page - 1) * pageSize;
            return items.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing orders: page={Page}, customerId={CustomerId}, status={Status}",
                new object[] { page, customerId, status });
            return new System.Collections.Generic.List<TorroZo.Biz.Orders.Order>();
        }
    }

    public async Task<TorroZo.Biz.Orders.Order> CreateAsync(TorroZo.Biz.Orders.Order order)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            await collection.InsertOneAsync(order);
            // Returns the caller's own instance rather than a copy read back from the database.
            return order;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating order: {OrderNumber}", new object[] { order.OrderNumber });
            return null;
        }
    }

    public async Task<bool> UpdateAsync(TorroZo.Biz.Orders.Order order)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            // Success only when a document has a matching Id.
            return await collection.ReplaceOneAsync(e => e.Id == order.Id, order);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating order: {Id}", new object[] { order.Id });
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<TorroZo.Biz.Orders.Order>("orders");
            await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // Reports true once the delete call completes, whether or not any document matched the
            // id; false means only that an exception was thrown.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting order: {Id}", new object[] { id });
            return false;
        }
    }
}
