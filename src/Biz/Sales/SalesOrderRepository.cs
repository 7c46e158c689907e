/*
 * Stores, looks up, searches, counts and deletes sales orders in the platform database's
 * SalesOrders collection. Every read, delete, search and count is scoped to one owner merchant, so
 * one merchant cannot reach another's orders through these methods. Create, update and status
 * changes all end in the private SaveAsync, which stamps UpdatedOnUtc and replaces the stored
 * document. The status change first loads the order by id and merchant, then saves the edited
 * copy.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Restme.MongoDb;


namespace TorroZo.Data.Platform.Biz.Sales;

public class SalesOrderRepository : PlatformDbRepository
{
    public SalesOrderRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig) : base(
        dbCentre, appConfig)
    {
    }

    #region Create

    /// <summary>
    /// Always assigns a fresh Id, even if the caller set one, so this always writes a new document
    /// rather than overwriting an existing one.
    /// </summary>
    public async Task<SalesOrder?> CreateAsync(SalesOrder order)
    {
        order.Id = DbObjectId.NewId();
        order.CreatedOnUtc = DateTime.UtcNow;
        order.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(order);
    }

    #endregion

    #region Read

    /// <summary>
    /// Matching on both Id and OwnerMerchantId means an existing order owned by a different
    /// merchant is not returned.
    /// </summary>
    public async Task<SalesOrder?> GetByIdAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        return await DbCentre.SalesOrders
                             .Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId)
                             .FetchAsync();
    }

    public async Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
    {
        return await DbCentre.SalesOrders
                             .Where(o => o.OrderNumber == orderNumber && o.OwnerMerchantId == merchantId)
                             .FetchAsync();
    }

    #endregion

    #region Save / Update

    public async Task<SalesOrder?> UpdateAsync(SalesOrder order)
    {
        order.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(order);
    }

    /// <summary>
    /// Gives an order an Id and CreatedOnUtc only when its Id is still empty, so UpdateAsync on a
    /// never-saved order still produces a complete document; existing orders keep their original
    /// creation time.
    /// </summary>
    private async Task<SalesOrder?> SaveAsync(SalesOrder order)
    {
        if (order.Id == DbObjectId.Empty)
        {
            order.Id = DbObjectId.NewId();
            order.CreatedOnUtc = DateTime.UtcNow;
        }

        order.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.SalesOrders.ReplaceAsync(order, true);
        return order;
    }

    #endregion

    #region Delete

    public async Task<bool> DeleteAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        var deleteResult = await DbCentre.SalesOrders
                                         .Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId)
                                         .DeleteAsync();
        // False when nothing matched, including when the id exists but belongs to another
        // merchant.
        return deleteResult.DeletedCount > 0;
    }

    #endregion

    #region Query / Search

    /// <summary>
    /// Starts from the merchant filter and adds one condition per populated query field; all
    /// conditions must hold together. Text fields match by substring, ids and channel by equality.
    /// </summary>
    public async Task<SalesOrderCollection?> SearchAsync(SalesOrderQuery query)
    {
        var mongoQuery = DbCentre.SalesOrders
                                  .Where(o => o.OwnerMerchantId == query.MerchantId);

        if (query.SalesOrderId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(o => o.Id == query.SalesOrderId);
        }

        if (!string.IsNullOrEmpty(query.OrderNumber))
        {
            mongoQuery = mongoQuery.Where(o => o.OrderNumber != null &&
                                               o.OrderNumber.Contains(query.OrderNumber));
        }

        if (query.CustomerId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(o => o.CustomerId == query.CustomerId);
        }

        if (!string.IsNullOrEmpty(query.CustomerName))
        {
            mongoQuery = mongoQuery.Where(o => o.CustomerName != null &&
                                               o.CustomerName.Contains(query.CustomerName));
        }

        if (!string.IsNullOrEmpty(query.CustomerContactEmail))
        {
            // Matches when either the billing or the shipping contact email contains the text;
            // missing addresses or emails are skipped rather than failing.
            mongoQuery = mongoQuery.Where(o =>
                (o.BillingAddress != null && o.BillingAddress.ContactEmail != null &&
                 o.BillingAddress.ContactEmail.Contains(query.CustomerContactEmail)) ||
                (o.ShippingAddress != null && o.ShippingAddress.ContactEmail != null &&
                 o.ShippingAddress.ContactEmail.Contains(query.CustomerContactEmail)));
        }

        if (!string.IsNullOrEmpty(query.CustomerContactPhoneNumber))
        {
            mongoQuery = mongoQuery.Where(o =>
                (o.BillingAddress != null && o.BillingAddress.ContactPhoneNumber != null &&
                 o.BillingAddress.ContactPhoneNumber.Contains(query.CustomerContactPhoneNumber)) ||
                (o.ShippingAddress != null && o.ShippingAddress.ContactPhoneNumber != null &&
                 o.ShippingAddress.ContactPhoneNumber.Contains(query.CustomerContactPhoneNumber)));
        }

        if (query.SalesChannelId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(o => o.SalesChannelId == query.SalesChannelId);
        }

        // A null or empty status list adds no status filter; otherwise an order matches if its
        // status equals any listed one.
        if (query.OrderStatuses != null && query.OrderStatuses.Count > 0)
        {
            mongoQuery = mongoQuery.Where(o => query.OrderStatuses.Any(status => status == o.OrderStatus));
        }

        if (query.CreatedOnUtcFrom.HasValue)
        {
            // Both date bounds are inclusive; for example, From 2 and To 5 (days) keep orders
            // created on day 2 and on day 5.
            mongoQuery = mongoQuery.Where(o => o.CreatedOnUtc >= query.CreatedOnUtcFrom.Value);
        }

        if (query.CreatedOnUtcTo.HasValue)
        {
            mongoQuery = mongoQuery.Where(o => o.CreatedOnUtc <= query.CreatedOnUtcTo.Value);
        }

        // A null ExpectTotalCount is treated as false.
        return await mongoQuery.FetchAsync<SalesOrder, SalesOrderCollection>(query.ExpectTotalCount ?? false);
    }

    #endregion

    #region Count

    /// <summary>
    /// Counts this merchant's orders whose OrderNumber begins with patternPrefix; for example,
    /// prefix "SO-" counts "SO-1" and "SO-22" but not "XSO-3".
    /// </summary>
    public async Task<int> CountByPatternAsync(DbObjectId merchantId, string patternPrefix)
    {
        var count = await DbCentre.SalesOrders
                                   .Where(o => o.OwnerMerchantId == merchantId &&
                                              o.OrderNumber.StartsWith(patternPrefix))
                                   .CountAsync();
        return (int)count;
    }

    #endregion

    #region UpdateStatus

    public async Task<SalesOrder?> UpdateStatusAsync(DbObjectId orderId, DbObjectId merchantId, OrderStatus newStatus)
    {
        // Returns null when the order is missing or belongs to another merchant, so no save
        // happens in that case.
        var order = await GetByIdAsync(orderId, merchantId);
        if (order == null) return null;

        order.OrderStatus = newStatus;
        order.UpdatedOnUtc = DateTime.UtcNow;

        return await SaveAsync(order);
    }

    #endregion
}
