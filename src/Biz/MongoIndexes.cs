/*
 * Creates the MongoDB indexes for each platform collection, one collection at a time.
 * EnsureIndexesAsync is the only public entry point and awaits eight private methods in a fixed
 * order. Each method gets its collection from the shared PlatformDb, builds a list of named index
 * models and sends the list in one CreateManyAsync call. Because every index has an explicit name,
 * running this again with unchanged specs leaves the existing indexes as they are. If any step
 * throws, the exception propagates out of EnsureIndexesAsync, so the later collections and the
 * timing log are skipped.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using TorroZo.Biz.Products;
using TorroZo.Biz.Categories;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Inventory;
using TorroZo.Biz.Payments;
using TorroZo.Common.Platform.Biz.Audit;

namespace TorroZo.Data.Platform.Biz;

/// <summary>
/// Centralized index management for PlatformDb
/// </summary>
public class MongoIndexes
{
    /// <summary>
    /// Source of every collection handle; each Ensure method asks it for the collection of its own
    /// entity type.
    /// </summary>
    private readonly PlatformDb _db;
    private readonly ILogger<MongoIndexes> _logger;

    public MongoIndexes(PlatformDb db, ILogger<MongoIndexes> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Ensure all indexes exist for all collections
    /// </summary>
    public async Task EnsureIndexesAsync()
    {
        _logger.LogInformation("Ensuring MongoDB indexes are created for platform entities...");
        
        // Measures wall-clock time across all eight steps, including server round trips, and is
        // only logged if every step returns.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        // The steps are awaited one after another, not in parallel. If the product step throws,
        // categories and every later collection get no indexes in this run.
        await EnsureProductIndexesAsync();
        await EnsureCategoryIndexesAsync();
        await EnsureCustomerIndexesAsync();
        await EnsureOrderIndexesAsync();
        await EnsureMerchantIndexesAsync();
        await EnsureInventoryIndexesAsync();
        await EnsurePaymentIndexesAsync();
        await EnsureAuditLogIndexesAsync();
        
        stopwatch.Stop();
        _logger.LogInformation("MongoDB indexes ensured in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Builds seven models, so a successful run logs "Created 7 indexes for products".
    /// </summary>
    private async Task EnsureProductIndexesAsync()
    {
        var collection = _db.GetCollection<Product>();
        // MongoDB allows only one text index per collection. To search more fields, change the
        // keys of idx_name_text; do not add a second text index. An existing index whose name
        // matches but whose keys or options differ makes the server reject the call.
        var indexes = new List<CreateIndexModel<Product>>
        {
            // Each collection's own _id index, under the name it has: a server refuses the _id key
            // under another name (IndexOptionsConflict), and with it the whole call.
            new(
                Builders<Product>.IndexKeys.Ascending(p => p.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Product>.IndexKeys.Text(p => p.Name),
                new CreateIndexOptions { Name = "idx_name_text" }
            ),
            new(
                Builders<Product>.IndexKeys.Ascending(p => p.CategoryId),
                new CreateIndexOptions { Name = "idx_categoryId" }
            ),
            new(
                Builders<Product>.IndexKeys.Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_status" }
            ),
            new(
                Builders<Product>.IndexKeys.Ascending(p => p.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<Product>.IndexKeys
                    .Ascending(p => p.CategoryId)
                    .Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_category_status" }
            ),
            new(
                Builders<Product>.IndexKeys
                    .Ascending(p => p.Region)
                    .Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_region_status", Sparse = true }
            )
        };

        // All models go to the server in one createIndexes request. If the server rejects any of
        // them, for example a name already used with different keys or options, this call throws.
        await collection.Indexes.CreateManyAsync(indexes);
        // Count is the size of the requested list, including _id_ and any index that already
        // existed. It is not the number of indexes newly built.
        _logger.LogInformation("Created {Count} indexes for products", indexes.Count);
    }

    private async Task EnsureCategoryIndexesAsync()
    {
        var collection = _db.GetCollection<Category>();
        // The sparse single-field index on Region leaves out categories that have no Region field,
        // so a query for a missing Region cannot be answered from it. The sparse compound
        // idx_parent_region indexes a document that has at least one of its fields, so a category
        // with a ParentId but no Region is still included.
        var indexes = new List<CreateIndexModel<Category>>
        {
            new(
                Builders<Category>.IndexKeys.Ascending(c => c.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Category>.IndexKeys.Ascending(c => c.Name),
                new CreateIndexOptions { Name = "idx_name" }
            ),
            new(
                Builders<Category>.IndexKeys.Ascending(c => c.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<Category>.IndexKeys
                    .Ascending(c => c.ParentId)
                    .Ascending(c => c.Region),
                new CreateIndexOptions { Name = "idx_parent_region", Sparse = true }
            )
        };

        // Four models, so a successful run logs 4 for categories.
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for categories", indexes.Count);
    }

    private async Task EnsureCustomerIndexesAsync()
    {
        var collection = _db.GetCollection<Customer>();
        // Text("FirstName") names the field by a string rather than a property expression. The
        // stored field must match that exact text, and renaming the property does not update it.
        // idx_email is not unique, so two customers may share an address.
        var indexes = new List<CreateIndexModel<Customer>>
        {
            new(
                Builders<Customer>.IndexKeys.Ascending(c => c.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Customer>.IndexKeys.Ascending(c => c.Email),
                new CreateIndexOptions { Name = "idx_email" }
            ),
            new(
                Builders<Customer>.IndexKeys.Text("FirstName"),
                new CreateIndexOptions { Name = "idx_firstname_text" }
            ),
            new(
                Builders<Customer>.IndexKeys.Ascending(c => c.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<Customer>.IndexKeys
                    .Ascending(c => c.Region)
                    .Ascending(c => c.Email),
                new CreateIndexOptions { Name = "idx_region_email", Sparse = true }
            )
        };

        // Logs 5 for customers on success.
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for customers", indexes.Count);
    }

    private async Task EnsureOrderIndexesAsync()
    {
        var collection = _db.GetCollection<Order>();
        // Unlike the other collections, Order has a unique index. Building idx_orderNumber fails
        // while two stored orders share an OrderNumber. Once it is built, an insert or update that
        // repeats a number fails with a duplicate-key error. Because the index is not sparse, an
        // order without an OrderNumber is indexed as null, so at most one such order can exist.
        var indexes = new List<CreateIndexModel<Order>>
        {
            new(
                Builders<Order>.IndexKeys.Ascending(o => o.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Order>.IndexKeys.Ascending(o => o.OrderNumber),
                new CreateIndexOptions { Name = "idx_orderNumber", Unique = true }
            ),
            new(
                Builders<Order>.IndexKeys.Ascending(o => o.CustomerId),
                new CreateIndexOptions { Name = "idx_customerId" }
            ),
            new(
                Builders<Order>.IndexKeys.Ascending(o => o.Status),
                new CreateIndexOptions { Name = "idx_status" }
            ),
            new(
                Builders<Order>.IndexKeys.Ascending(o => o.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<Order>.IndexKeys
                    .Ascending(o => o.CustomerId)
                    .Ascending(o => o.Status),
                new CreateIndexOptions { Name = "idx_customer_status" }
            ),
            new(
                Builders<Order>.IndexKeys
                    .Ascending(o => o.Status)
                    .Ascending(o => o.Region),
                new CreateIndexOptions { Name = "idx_status_region", Sparse = true }
            )
        };

        // Seven models, logged as "Created 7 indexes for orders".
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for orders", indexes.Count);
    }

    private async Task EnsureMerchantIndexesAsync()
    {
        var collection = _db.GetCollection<Merchant>();
        // None of these indexes is unique, so merchants may repeat a Name or an Email. Only Region
        // is sparse, and merchants without a Region are left out of that index.
        var indexes = new List<CreateIndexModel<Merchant>>
        {
            new(
                Builders<Merchant>.IndexKeys.Ascending(m => m.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Merchant>.IndexKeys.Ascending(m => m.Name),
                new CreateIndexOptions { Name = "idx_name" }
            ),
            new(
                Builders<Merchant>.IndexKeys.Ascending(m => m.Email),
                new CreateIndexOptions { Name = "idx_email" }
            ),
            new(
                Builders<Merchant>.IndexKeys.Ascending(m => m.Status),
                new CreateIndexOptions { Name = "idx_status" }
            ),
            new(
                Builders<Merchant>.IndexKeys.Ascending(m => m.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            )
        };

        // Logs 5 for merchants on success.
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for merchants", indexes.Count);
    }

    private async Task EnsureInventoryIndexesAsync()
    {
        var collection = _db.GetCollection<InventoryItem>();
        // Both WarehouseId and Region are sparse, so items missing either field are absent from
        // that field's index. The sparse compound idx_product_region still includes every item
        // with a ProductId, even without a Region.
        var indexes = new List<CreateIndexModel<InventoryItem>>
        {
            new(
                Builders<InventoryItem>.IndexKeys.Ascending(i => i.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<InventoryItem>.IndexKeys.Ascending(i => i.ProductId),
                new CreateIndexOptions { Name = "idx_productId" }
            ),
            new(
                Builders<InventoryItem>.IndexKeys.Ascending(i => i.WarehouseId),
                new CreateIndexOptions { Name = "idx_warehouseId", Sparse = true }
            ),
            new(
                Builders<InventoryItem>.IndexKeys.Ascending(i => i.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<InventoryItem>.IndexKeys
                    .Ascending(i => i.ProductId)
                    .Ascending(i => i.Region),
                new CreateIndexOptions { Name = "idx_product_region", Sparse = true }
            )
        };

        // Logs 5 for inventory on success.
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for inventory", indexes.Count);
    }

    private async Task EnsurePaymentIndexesAsync()
    {
        var collection = _db.GetCollection<Payment>();
        // Payments use two compound indexes: OrderId with Status, and Region with Status. The
        // first is not sparse, so every payment is in it, even one with no OrderId. The second is
        // sparse, so only payments with a Region or a Status field appear in it.
        var indexes = new List<CreateIndexModel<Payment>>
        {
            new(
                Builders<Payment>.IndexKeys.Ascending(p => p.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<Payment>.IndexKeys.Ascending(p => p.OrderId),
                new CreateIndexOptions { Name = "idx_orderId" }
            ),
            new(
                Builders<Payment>.IndexKeys.Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_status" }
            ),
            new(
                Builders<Payment>.IndexKeys.Ascending(p => p.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<Payment>.IndexKeys
                    .Ascending(p => p.OrderId)
                    .Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_order_status" }
            ),
            new(
                Builders<Payment>.IndexKeys
                    .Ascending(p => p.Region)
                    .Ascending(p => p.Status),
                new CreateIndexOptions { Name = "idx_region_status", Sparse = true }
            )
        };

        // Six models, logged as "Created 6 indexes for payments".
        await collection.Indexes.CreateManyAsync(indexes);
        _logger.LogInformation("Created {Count} indexes for payments", indexes.Count);
    }

    private async Task EnsureAuditLogIndexesAsync()
    {
        var collection = _db.GetCollection<AuditLog>();
        // Twelve models, the most of any collection. A single-field index can be scanned in either
        // direction, so idx_recordedAt_desc serves newest-first and oldest-first sorts alike. In
        // the compounds, Region ascending with RecordedAt descending serves a query that fixes
        // Region and sorts newest first. It also serves the exact reverse of that sort, but not a
        // sort with RecordedAt ascending after Region ascending.
        // idx_resourceType_resourceId_recordedAt is not sparse, so it covers every audit entry,
        // including entries with no ResourceType.
        var indexes = new List<CreateIndexModel<AuditLog>>
        {
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.Id),
                new CreateIndexOptions { Name = "_id_" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.Region),
                new CreateIndexOptions { Name = "idx_region", Sparse = true }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.EventCategory),
                new CreateIndexOptions { Name = "idx_eventCategory" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.EventType),
                new CreateIndexOptions { Name = "idx_eventType" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.ResourceType),
                new CreateIndexOptions { Name = "idx_resourceType" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.ResourceId),
                new CreateIndexOptions { Name = "idx_resourceId" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.UserId),
                new CreateIndexOptions { Name = "idx_userId" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Descending(a => a.RecordedAt),
                new CreateIndexOptions { Name = "idx_recordedAt_desc" }
            ),
            new(
                Builders<AuditLog>.IndexKeys.Ascending(a => a.Success),
                new CreateIndexOptions { Name = "idx_success" }
            ),
            new(
                Builders<AuditLog>.IndexKeys
                    .Ascending(a => a.Region)
                    .Descending(a => a.RecordedAt),
                new CreateIndexOptions { Name = "idx_region_recordedAt", Sparse = true }
            ),
            new(
                Builders<AuditLog>.IndexKeys
                    .Ascending(a => a.Region)
                    .Ascending(a => a.EventCategory)
                    .Descending(a => a.RecordedAt),
                new CreateIndexOptions { Name = "idx_region_eventCategory_recordedAt", Sparse = true }
            ),
            new(
                Builders<AuditLog>.IndexKeys
                    .Ascending(a => a.ResourceType)
                    .Ascending(a => a.ResourceId)
                    .Descending(a => a.RecordedAt),
                new CreateIndexOptions { Name = "idx_resourceType_resourceId_recordedAt" }
            )
        };

        // An error here surfaces after every other collection has been indexed, because the audit
        // step runs last.
        await collection.Indexes.CreateManyAsync(indexes);
        // Logs "Created 12 indexes for audit_logs" on success. EnsureIndexesAsync then writes the
        // total elapsed time.
        _logger.LogInformation("Created {Count} indexes for audit_logs", indexes.Count);
    }
}
