/*
 * Records and queries stock operation logs through the platform database's log collection.
 * Creating a log stamps it with a new id and the current UTC time before inserting it. Each query
 * filters the collection and sorts newest first, and some of them page the results. The count
 * method applies the same type and date filters as the type query, so it gives the total behind
 * that query's pages.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Inventory;

/// <summary>
/// Repository for stock operation logs
/// </summary>
public class ProductStockOperationLogRepository : PlatformDbRepository
{
    public ProductStockOperationLogRepository(
        PlatformDb dbCentre,
        IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Create a new stock operation log
    /// </summary>
    public async Task<ProductStockOperationLog> CreateAsync(ProductStockOperationLog log)
    {
        // Any id or creation time the caller set is overwritten, and the same instance is returned
        // with the new values.
        log.Id = DbObjectId.NewId();
        log.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.ProductStockOperationLogs.InsertAsync(log);
        return log;
    }

    /// <summary>
    /// Get logs for a specific product stock
    /// </summary>
    public async Task<List<ProductStockOperationLog>> GetByProductStockIdAsync(DbObjectId productStockId, int skip = 0, int limit = 50)
    {
        // The newest logs come first. With limit 50, skip 50 returns the second page, entries 51
        // to 100.
        var result = await  DbCentre.ProductStockOperationLogs
            .Where(log => log.ProductStockId == productStockId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
        // Callers get an empty list instead of null.
        return result ?? new List<ProductStockOperationLog>();
    }

    /// <summary>
    /// Get logs for a specific sales order
    /// </summary>
    public async Task<List<ProductStockOperationLog>> GetBySalesOrderIdAsync(DbObjectId salesOrderId)
    {
        // This query does no paging, so every log for the order is returned.
        var result = await DbCentre.ProductStockOperationLogs
            .Where(log => log.SalesOrderId == salesOrderId)
            .OrderByDescending(log => log.CreatedOnUtc)
            .ToListAsync();
        return result ?? new List<ProductStockOperationLog>();
    }

    /// <summary>
    /// Get logs by operation type
    /// </summary>
    public async Task<List<ProductStockOperationLog>> GetByOperationTypeAsync(
        StockOperationType operationType,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int skip = 0,
        int limit = 100)
    {
        var query = DbCentre.ProductStockOperationLogs
            .Where(log => log.OperationType == operationType);

        // Each date bound is applied only when it is given, and both bounds are inclusive.
        if (fromDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);

        if (toDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);

        var result =  await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
        return result ?? new List<ProductStockOperationLog>();
    }

    /// <summary>
    /// Count operation logs by type
    /// </summary>
    public async Task<long> CountByOperationTypeAsync(
        StockOperationType operationType,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        // These are the filters from GetByOperationTypeAsync, without sorting or paging, so this
        // count is the total that those pages are drawn from.
        var query = DbCentre.ProductStockOperationLogs
            .Where(log => log.OperationType == operationType);

        if (fromDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= fromDate.Value);

        if (toDate.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= toDate.Value);

        return await  query.CountAsync();
    }
}
