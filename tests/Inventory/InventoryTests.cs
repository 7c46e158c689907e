/*
 * Integration tests cover three inventory stores: inventory items with reservations, product stock
 * records, and a log of stock operations. The item tests check lookups by string ids and list
 * filters that must agree with CountAsync. They also check that reserving and releasing stop at
 * what is actually there, including under concurrent calls. The stock tests cover save and paging,
 * and the log tests cover ordering, paging and filtering by type and date.
 */
using TorroZo.Biz.Inventory;
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Data.Platform.Biz.Inventory;

namespace TorroZo.Data.Platform.Tests.Inventory;

public class InventoryRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _warehouse = DbObjectId.NewId();

    [Fact]
    public async Task Stores_items_and_finds_them_by_product_and_warehouse()
    {
        var repository = new InventoryRepository(Db, Config);
        var item = await repository.InsertAsync(new InventoryItem { ProductId = DbObjectId.NewId(), ProductName = "Kettle", WarehouseId = _warehouse, Quantity = 5 });
        // The second item has a different product and warehouse, so the warehouse lookup must
        // leave it out.
        await repository.InsertAsync(new InventoryItem { ProductId = DbObjectId.NewId(), WarehouseId = DbObjectId.NewId() });

        Assert.Equal("Kettle", (await repository.GetByProductIdAsync(item.ProductId.ToString()))!.ProductName);
        Assert.Equal(item.Id, Assert.Single(await repository.GetByWarehouseAsync(_warehouse.ToString())).Id);
        item.Quantity = 9;
        Assert.True(await repository.UpdateAsync(item));
        Assert.Equal(9, (await repository.GetByProductIdAsync(item.ProductId.ToString()))!.Quantity);
        Assert.True(await repository.DeleteAsync(item.Id.ToString()));
        Assert.Null(await repository.GetByProductIdAsync(item.ProductId.ToString()));
        // Unparsable ids give null or an empty list rather than an error.
        Assert.Null(await repository.GetByProductIdAsync("not-an-id"));
        Assert.Empty(await repository.GetByWarehouseAsync("not-an-id"));
    }

    [Fact]
    public async Task Stock_status_search_and_warehouse_filters_agree_with_the_count()
    {
        var repository = new InventoryRepository(Db, Config);
        // Available stock is Quantity minus ReservedQuantity. Red has plenty; Blue has 6 - 2 = 4,
        // under its threshold of 5; Green has all 3 reserved; Plate has no warehouse.
        var items = new[]
        {
            new InventoryItem { ProductName = "Red mug", Quantity = 50, LowStockThreshold = 5, WarehouseId = _warehouse },
            new InventoryItem { ProductName = "Blue mug", Quantity = 6, ReservedQuantity = 2, LowStockThreshold = 5, WarehouseId = _warehouse },
            new InventoryItem { ProductName = "Green mug", Quantity = 3, ReservedQuantity = 3, WarehouseId = _warehouse },
            new InventoryItem { ProductName = "Plate", Quantity = 1 }
        };
        foreach (var item in items)
        {
            item.ProductId = DbObjectId.NewId();
            await repository.InsertAsync(item);
        }

        // Lists matching names. On a first page that is not full, the list holds every match, so
        // its length must equal CountAsync for the same filters.
        async Task<string[]> Names(string? search = null, string? warehouse = null, string? status = null, int page = 1, int size = 20)
        {
            var listed = await repository.ListAsync(page, size, search, warehouse, status);
            if (page == 1 && listed.Count < size)
                Assert.Equal(listed.Count, await repository.CountAsync(search, warehouse, status));
            return listed.Select(i => i.ProductName!).ToArray();
        }

        // Status text ignores case, and low stock is only Blue mug, with 4 available against a
        // threshold of 5.
        Assert.Equal(new[] { "Blue mug" }, await Names(status: "LOW-STOCK"));
        // Out of stock means nothing is available, which holds only for Green mug.
        Assert.Equal(new[] { "Green mug" }, await Names(status: "out-of-stock"));
        // 'active' keeps every item with some stock available, low-stock Blue included, and leaves
        // out only Green.
        Assert.Equal(new[] { "Red mug", "Blue mug", "Plate" }, await Names(status: "active"));
        // An unknown status applies no filter, so all four items come back.
        Assert.Equal(4, (await Names(status: "unknown")).Length);
        // The search ignores case, and the warehouse filter drops Plate.
        Assert.Equal(new[] { "Red mug", "Blue mug", "Green mug" }, await Names("MUG", _warehouse.ToString()));
        // The search also matches an item's product id text.
        Assert.Equal(new[] { "Plate" }, await Names(search: items[3].ProductId.ToString()));
        // Three mugs match, and page 2 of size 2 holds the third, Green mug.
        Assert.Equal(new[] { "Green mug" }, await Names("mug", page: 2, size: 2));
        Assert.Empty(await Names(warehouse: "not-an-id"));
    }

    [Fact]
    public async Task Adjusts_reserves_and_releases_stock_within_what_is_there()
    {
        var repository = new InventoryRepository(Db, Config);
        var product = DbObjectId.NewId().ToString();
        await repository.InsertAsync(new InventoryItem { ProductId = new DbObjectId(product), Quantity = 10 });

        // Trace: 10 - 4 = 6 on hand. Reserving 6 leaves 0 available, so reserving 1 more fails.
        // Releasing 7 exceeds the 6 reserved and fails. Releasing 2 leaves 4 reserved and 2
        // available.
        await repository.AdjustStockAsync(product, -4, "breakage");
        Assert.True(await repository.ReserveStockAsync(product, 6, "order-1"));
        Assert.False(await repository.ReserveStockAsync(product, 1, "order-2"));
        Assert.False(await repository.ReleaseStockAsync(product, 7, "order-1"));
        Assert.True(await repository.ReleaseStockAsync(product, 2, "order-1"));

        var stored = (await repository.GetByProductIdAsync(product))!;
        Assert.Equal((6, 4, 2), (stored.Quantity, stored.ReservedQuantity, stored.AvailableQuantity));
        // For an unknown product or an unparsable id, reserve and release return false.
        Assert.False(await repository.ReserveStockAsync(DbObjectId.NewId().ToString(), 1, "order-3"));
        Assert.False(await repository.ReleaseStockAsync("not-an-id", 1, "order-3"));
    }

    [Fact]
    public async Task Concurrent_adjustments_all_count_and_concurrent_reserves_and_releases_stop_at_what_is_there()
    {
        var repository = new InventoryRepository(Db, Config);
        var product = DbObjectId.NewId().ToString();
        await repository.InsertAsync(new InventoryItem { ProductId = new DbObjectId(product), Quantity = 5 });

        // Twenty concurrent adjustments of +1 take the quantity from 5 to 25 with none lost.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => repository.AdjustStockAsync(product, 1, "delivery")));
        // Forty concurrent reserves of 1 against 25 on hand: exactly 25 succeed and the rest
        // return false.
        var reserved = await Task.WhenAll(Enumerable.Range(0, 40).Select(_ => repository.ReserveStockAsync(product, 1, "order")));

        var stored = (await repository.GetByProductIdAsync(product))!;
        Assert.Equal((25, 25), (stored.Quantity, stored.ReservedQuantity));
        Assert.Equal(25, reserved.Count(r => r));

        // Forty concurrent releases of 1 against 25 reserved: exactly 25 succeed, and the reserved
        // amount ends at 0.
        var released = await Task.WhenAll(Enumerable.Range(0, 40).Select(_ => repository.ReleaseStockAsync(product, 1, "order")));
        Assert.Equal((25, 0), (released.Count(r => r), (await repository.GetByProductIdAsync(product))!.ReservedQuantity));
    }
}

public class ProductStockRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _product = DbObjectId.NewId();

    [Fact]
    public async Task Saves_new_and_changed_stock_and_finds_it_by_product_variant_and_location()
    {
        var repository = new ProductStockRepository(Db, Config);
        var variant = DbObjectId.NewId();
        var location = DbObjectId.NewId();
        // The first save creates a record with a variant and a location; the second, without them,
        // becomes a separate record.
        var stock = await repository.SaveAsync(new ProductStock { ProductId = _product, ProductVariantId = variant, LocationId = location, OwnerMerchantId = _merchant, Quantity = 3 });
        await repository.SaveAsync(new ProductStock { ProductId = _product, OwnerMerchantId = _merchant, Quantity = 8 });
        var created = stock.CreatedOnUtc;

        stock.Quantity = 4;
        // Saving an existing record updates it in place: the quantity changes, Status stays Added,
        // CreatedOnUtc keeps its value to within a millisecond, and the count stays at 2.
        await repository.SaveAsync(stock);
        var stored = await repository.GetByIdAsync(stock.Id);
        Assert.Equal((4, EntityStatus.Added), (stored.Quantity, stored.Status));
        Assert.Equal(created, stored.CreatedOnUtc, TimeSpan.FromMilliseconds(1));
        Assert.Equal(2, await Db.ProductStock.CountAsync());

        // Product, variant and merchant find the first record. With an empty variant, the location
        // alone picks it out. A different location or merchant finds nothing.
        Assert.Equal(stock.Id, (await repository.GetByProductIdAsync(_product, variant, _merchant)).Id);
        Assert.Equal(stock.Id, (await repository.GetByProductIdAsync(_product, DbObjectId.Empty, _merchant, location)).Id);
        Assert.Null(await repository.GetByProductIdAsync(_product, variant, _merchant, DbObjectId.NewId()));
        Assert.Null(await repository.GetByProductIdAsync(_product, null, DbObjectId.NewId()));
    }

    [Fact]
    public async Task Stock_levels_come_a_page_at_a_time()
    {
        var repository = new ProductStockRepository(Db, Config);
        for (var i = 0; i < 5; i++)
            await repository.SaveAsync(new ProductStock { ProductId = _product, OwnerMerchantId = _merchant, Quantity = i });

        // PageIndex counts from zero, so index 2 of size 2 skips four records and leaves the
        // fifth, with quantity 4; TotalCount still reports all five.
        var page = await repository.GetProductStockLevelsAsync(new ProductStockQuery { PageIndex = 2, PageSize = 2 });

        Assert.Equal(5, page.TotalCount);
        Assert.Equal(4, Assert.Single(page.Items).Quantity);
    }
}

public class ProductStockOperationLogRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Logs_stock_operations_and_finds_them_by_stock_order_and_type()
    {
        var repository = new ProductStockOperationLogRepository(Db, Config);
        var stock = DbObjectId.NewId();
        var order = DbObjectId.NewId();
        var given = DbObjectId.NewId();
        // The supplied id is replaced on create, as the NotEqual check below shows.
        var first = await repository.CreateAsync(new ProductStockOperationLog { Id = given, ProductStockId = stock, OperationType = StockOperationType.StockIn, Quantity = 10 });
        // Short delays give the entries distinct creation times, so ordering by time is
        // determinate.
        await Task.Delay(5);
        await repository.CreateAsync(new ProductStockOperationLog { ProductStockId = stock, SalesOrderId = order, OperationType = StockOperationType.Reserve, Quantity = 2 });
        await Task.Delay(5);
        await repository.CreateAsync(new ProductStockOperationLog { ProductStockId = stock, SalesOrderId = order, OperationType = StockOperationType.StockOut, Quantity = 2 });
        await repository.CreateAsync(new ProductStockOperationLog { ProductStockId = DbObjectId.NewId(), OperationType = StockOperationType.StockIn, Quantity = 1 });

        Assert.NotEqual(given, first.Id);
        // Entries for a stock come newest first: StockOut 2, Reserve 2, StockIn 10.
        Assert.Equal(new[] { 2, 2, 10 }, (await repository.GetByProductStockIdAsync(stock)).Select(l => l.Quantity));
        // Skip 1 with limit 1 yields the middle entry, the Reserve.
        Assert.Equal(new[] { StockOperationType.Reserve }, (await repository.GetByProductStockIdAsync(stock, skip: 1, limit: 1)).Select(l => l.OperationType));
        // Entries for a sales order also come newest first: StockOut, then Reserve.
        Assert.Equal(new[] { StockOperationType.StockOut, StockOperationType.Reserve }, (await repository.GetBySalesOrderIdAsync(order)).Select(l => l.OperationType));

        Assert.Equal(2, (await repository.GetByOperationTypeAsync(StockOperationType.StockIn)).Count);
        Assert.Equal(2, await repository.CountByOperationTypeAsync(StockOperationType.StockIn));
        // A toDate equal to first's creation time still includes first, so that bound is
        // inclusive; the later StockIn is excluded.
        Assert.Equal(first.Id, Assert.Single(await repository.GetByOperationTypeAsync(StockOperationType.StockIn, toDate: first.CreatedOnUtc)).Id);
        // A fromDate one millisecond after first leaves only the other StockIn entry.
        Assert.Equal(1, await repository.CountByOperationTypeAsync(StockOperationType.StockIn, fromDate: first.CreatedOnUtc.AddMilliseconds(1)));
        // A date a minute in the future excludes every StockOut entry.
        Assert.Equal(0, await repository.CountByOperationTypeAsync(StockOperationType.StockOut, DateTime.UtcNow.AddMinutes(1)));
    }
}
