/*
 * Exercises the sales channel and sales order repositories against the database that DbTest
 * provides, writing records through each repository and reading them back through its finders and
 * queries. Each test class keeps its own random merchant id, and each test also writes a record
 * for a second, fresh merchant so the assertions can show the merchant filter at work. The channel
 * tests cover create, update, delete and a paged, sorted listing. The order tests cover
 * merchant-scoped reads and writes and how the search filters combine.
 */
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Data.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.Tests.Sales;

public class SalesChannelRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// The merchant that owns the records under test; records meant to fall outside the filter get
    /// a fresh DbObjectId instead.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_channel()
    {
        ISalesChannelRepository repository = new SalesChannelRepository(Db, Config);
        var channel = await repository.CreateSalesChannelAsync(new SalesChannel { OwnerMerchantId = _merchant, Name = "Store", IsActive = true });

        channel.Name = "Web store";
        channel.IsActive = false;
        channel.TotalOrders = 5;
        // The update persists the new name and active flag but not TotalOrders, which reads back
        // as 0 although it was set to 5.
        await repository.UpdateSalesChannelAsync(channel);
        var stored = await repository.GetSalesChannelAsync(channel.Id);
        Assert.Equal(("Web store", false, 0), (stored.Name, stored.IsActive, stored.TotalOrders));
        Assert.True(await repository.DeleteSalesChannelAsync(channel.Id));
        // Deleting the same id a second time returns false, so a missing channel is reported
        // through the result rather than thrown.
        Assert.False(await repository.DeleteSalesChannelAsync(channel.Id));
    }

    [Fact]
    public async Task Lists_a_merchants_channels_by_type_and_activity_sorted_by_name()
    {
        var repository = new SalesChannelRepository(Db, Config);
        await repository.CreateSalesChannelAsync(new SalesChannel { OwnerMerchantId = _merchant, Name = "b", ChannelType = SalesChannelType.Marketplace, IsActive = true });
        await repository.CreateSalesChannelAsync(new SalesChannel { OwnerMerchantId = _merchant, Name = "a", ChannelType = SalesChannelType.OnlineStore, IsActive = true });
        await repository.CreateSalesChannelAsync(new SalesChannel { OwnerMerchantId = _merchant, Name = "c", ChannelType = SalesChannelType.OnlineStore });
        // This channel belongs to another merchant, so only the query without a merchant filter
        // returns it.
        await repository.CreateSalesChannelAsync(new SalesChannel { OwnerMerchantId = DbObjectId.NewId(), Name = "d", IsActive = true });

        // Reduces each query result to channel names so that the assertions compare names in
        // order.
        async Task<IEnumerable<string?>> Names(SalesChannelQuery query) => (await repository.GetSalesChannelsAsync(query)).Select(c => c.Name);
        Assert.Equal(new[] { "a", "b", "c" }, await Names(new SalesChannelQuery { MerchantId = _merchant, PageSize = 10 }));
        // Sorted by name descending, the merchant's channels are c, b, a; with pages of two,
        // PageIndex 1 is the second page and holds only a, so page indexes start at zero.
        Assert.Equal(new[] { "a" }, await Names(new SalesChannelQuery { MerchantId = _merchant, Sort = "name desc", PageIndex = 1, PageSize = 2 }));
        // Type and activity combine: c is an online store but inactive and b is active but a
        // marketplace, which leaves only a.
        Assert.Equal(new[] { "a" }, await Names(new SalesChannelQuery { MerchantId = _merchant, Type = SalesChannelType.OnlineStore, IsActive = true, PageSize = 10 }));
        // Without a merchant filter every merchant's active channels come back, so the other
        // merchant's d joins a and b while the inactive c stays out; the expected order is by
        // name.
        Assert.Equal(new[] { "a", "b", "d" }, await Names(new SalesChannelQuery { IsActive = true, Sort = "created desc", PageSize = 10 }));
    }
}

public class SalesOrderRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Puts the contact email on the shipping address, which is where the search's email filter
    /// looks.
    /// </summary>
    private static SalesOrder Order(DbObjectId merchant, string number, OrderStatus status = OrderStatus.Pending, string? email = null)
        => new() { OwnerMerchantId = merchant, OrderNumber = number, OrderStatus = status, ShippingAddress = new SalesOrderAddress { ContactEmail = email } };

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_merchants_order()
    {
        var repository = new SalesOrderRepository(Db, Config);
        var given = DbObjectId.NewId();
        var order = Order(_merchant, "SO-1");
        order.Id = given;
        await repository.CreateAsync(order);
        var other = DbObjectId.NewId();

        // CreateAsync assigns a new id and discards the one set beforehand.
        Assert.NotEqual(given, order.Id);
        Assert.Equal(order.Id, (await repository.GetByOrderNumberAsync("SO-1", _merchant))!.Id);
        // Reads, status updates and deletes all need the owning merchant: with another merchant id
        // they return null or false, and the later reads show the order untouched.
        Assert.Null(await repository.GetByIdAsync(order.Id, other));
        Assert.Null(await repository.UpdateStatusAsync(order.Id, other, OrderStatus.Shipped));
        Assert.Equal(OrderStatus.Shipped, (await repository.UpdateStatusAsync(order.Id, _merchant, OrderStatus.Shipped))!.OrderStatus);
        Assert.Equal(OrderStatus.Shipped, (await repository.GetByIdAsync(order.Id, _merchant))!.OrderStatus);
        Assert.False(await repository.DeleteAsync(order.Id, other));
        Assert.True(await repository.DeleteAsync(order.Id, _merchant));
        Assert.Null(await repository.GetByIdAsync(order.Id, _merchant));
    }

    [Fact]
    public async Task Search_combines_the_filters_within_the_merchant()
    {
        var repository = new SalesOrderRepository(Db, Config);
        await repository.CreateAsync(Order(_merchant, "SO-0012", OrderStatus.Pending, "ann@shop.test"));
        await repository.CreateAsync(Order(_merchant, "SO-0120", OrderStatus.Shipped));
        await repository.CreateAsync(Order(_merchant, "XSO-0013", OrderStatus.Cancelled, "bob@shop.test"));
        await repository.CreateAsync(Order(DbObjectId.NewId(), "SO-0121", OrderStatus.Shipped));

        async Task<IEnumerable<string?>> Numbers(SalesOrderQuery query) => (await repository.SearchAsync(query))!.Select(o => o.OrderNumber);
        // OrderNumber matches anywhere in the number: "012" occurs in SO-0012 and SO-0120 but not
        // in XSO-0013, and SO-0121 belongs to another merchant.
        Assert.Equal(new[] { "SO-0012", "SO-0120" }, await Numbers(new SalesOrderQuery { MerchantId = _merchant, OrderNumber = "012" }));
        // A list of statuses matches an order in any one of them.
        Assert.Equal(new[] { "SO-0120", "XSO-0013" }, await Numbers(new SalesOrderQuery { MerchantId = _merchant, OrderStatuses = [OrderStatus.Shipped, OrderStatus.Cancelled] }));
        // The email filter matches part of the shipping address contact email.
        Assert.Equal(new[] { "SO-0012" }, await Numbers(new SalesOrderQuery { MerchantId = _merchant, CustomerContactEmail = "ann@" }));
        Assert.Empty(await Numbers(new SalesOrderQuery { MerchantId = _merchant, CreatedOnUtcFrom = DateTime.UtcNow.AddMinutes(1) }));
        // ExpectTotalCount makes the search fill TotalRecordsCount, here with all three of the
        // merchant's orders.
        Assert.Equal(3, (await repository.SearchAsync(new SalesOrderQuery { MerchantId = _merchant, ExpectTotalCount = true }))!.TotalRecordsCount);
        // CountByPatternAsync counts only numbers that start with the pattern: XSO-0013 contains
        // "SO-" but is not counted, which gives 2.
        Assert.Equal(2, await repository.CountByPatternAsync(_merchant, "SO-"));
    }
}
