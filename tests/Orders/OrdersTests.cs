/*
 * Tests the order repository and the domain payment repository against the database that DbTest
 * provides. Each test creates records through the repository, reads them back by id, number or
 * filter, then updates and deletes them. The assertions fix the contract that callers rely on. An
 * id string that cannot be parsed gives null or an empty list. Update and delete report whether a
 * record matched. List calls combine optional filters and take one-based page numbers.
 */
using TorroZo.Biz.Orders;
using TorroZo.Data.Platform.Biz.Orders;
using DomainPayment = TorroZo.Biz.Payments.Payment;
using DomainPaymentRepository = TorroZo.Data.Platform.Biz.Payments.PaymentRepository;

namespace TorroZo.Data.Platform.Tests.Orders;

public class OrderRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_an_order()
    {
        // The test goes through the interface, so each assertion below holds for any caller that
        // sees the repository only as IOrderRepository.
        IOrderRepository repository = new OrderRepository(Db, Config);
        // CreateAsync returns the stored order with its Id filled in, and the rest of the test
        // uses that Id.
        var order = await repository.CreateAsync(new Order { OrderNumber = "A-1", CustomerId = DbObjectId.NewId() });
        var id = order.Id.ToString();

        Assert.Equal("A-1", (await repository.GetByIdAsync(id)).OrderNumber);
        order.Status = OrderStatus.Shipped;
        // UpdateAsync returns true because the order exists; the new status must then be visible
        // through the lookup by order number.
        Assert.True(await repository.UpdateAsync(order));
        Assert.Equal(OrderStatus.Shipped, (await repository.GetByOrderNumberAsync("A-1")).Status);
        // A string that is not a valid object id gives null instead of throwing.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.True(await repository.DeleteAsync(id));
        // After a successful delete, the same id no longer resolves.
        Assert.Null(await repository.GetByIdAsync(id));
    }

    [Fact]
    public async Task List_filters_by_customer_and_status_a_page_at_a_time()
    {
        var repository = new OrderRepository(Db, Config);
        var customer = DbObjectId.NewId();
        // Seeds four orders for one customer, of which "1", "3" and "4" are Pending and "2" is
        // Shipped, in that insertion order.
        foreach (var (number, status) in new[] { ("1", OrderStatus.Pending), ("2", OrderStatus.Shipped), ("3", OrderStatus.Pending), ("4", OrderStatus.Pending) })
            await repository.CreateAsync(new Order { OrderNumber = number, CustomerId = customer, Status = status });
        // A Pending order for a different customer, so the status-only filter has something that
        // the customer filter must exclude.
        await repository.CreateAsync(new Order { OrderNumber = "5", CustomerId = DbObjectId.NewId(), Status = OrderStatus.Pending });
        var mine = customer.ToString();

        // Pages are one-based. Page 1 of size 2 over the Pending orders "1", "3" and "4" gives "1"
        // and "3", and the Shipped "2" is skipped.
        Assert.Equal(new[] { "1", "3" }, (await repository.ListAsync(1, 2, mine, OrderStatus.Pending)).Select(o => o.OrderNumber));
        Assert.Equal(new[] { "4" }, (await repository.ListAsync(2, 2, mine, OrderStatus.Pending)).Select(o => o.OrderNumber));
        // Page 3 of size 2 starts past the three matches, so it is empty.
        Assert.Empty(await repository.ListAsync(3, 2, mine, OrderStatus.Pending));
        // With only a status filter, both customers count: 3 + 1 = 4 Pending orders.
        Assert.Equal(4, (await repository.ListAsync(status: OrderStatus.Pending)).Count);
        // With only a customer filter, all four of that customer's orders come back whatever their
        // status.
        Assert.Equal(4, (await repository.ListAsync(customerId: mine)).Count);
        // An unparseable customer id gives an empty list instead of an error.
        Assert.Empty(await repository.ListAsync(customerId: "not-an-id"));
    }
}

public class PaymentDomainRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_an_orders_payment()
    {
        // This repository takes OrderId and CustomerId as plain strings, so "o1" and "c1" need not
        // be object ids.
        IPaymentDomainRepository repository = new DomainPaymentRepository(Db, Config);
        var payment = await repository.CreateAsync(new DomainPayment { OrderId = "o1", CustomerId = "c1", Amount = 12.5m });
        var id = payment.Id.ToString();

        Assert.Equal(12.5m, (await repository.GetByIdAsync(id)).Amount);
        // Finds the same payment by its order reference.
        Assert.Equal(payment.Id, (await repository.GetByOrderIdAsync("o1")).Id);
        payment.Amount = 20m;
        Assert.True(await repository.UpdateAsync(payment));
        Assert.Equal(20m, (await repository.GetByIdAsync(id)).Amount);
        // Updating a payment whose fresh Id matches nothing returns false.
        Assert.False(await repository.UpdateAsync(new DomainPayment { Id = DbObjectId.NewId() }));
        Assert.True(await repository.DeleteAsync(id));
        // The second delete of the same id finds nothing and returns false.
        Assert.False(await repository.DeleteAsync(id));
    }

    [Fact]
    public async Task List_filters_by_order_and_customer()
    {
        var repository = new DomainPaymentRepository(Db, Config);
        await repository.CreateAsync(new DomainPayment { OrderId = "o1", CustomerId = "c1" });
        await repository.CreateAsync(new DomainPayment { OrderId = "o1", CustomerId = "c2" });
        await repository.CreateAsync(new DomainPayment { OrderId = "o2", CustomerId = "c1" });

        // Two payments share "o1", so the order filter alone gives 2.
        Assert.Equal(2, (await repository.ListAsync(orderId: "o1")).Count);
        // Adding the customer filter narrows "o1" to the single "c1" payment.
        Assert.Single(await repository.ListAsync(orderId: "o1", customerId: "c1"));
        // Three payments in total, so page 2 of size 2 holds only the third.
        Assert.Single(await repository.ListAsync(page: 2, pageSize: 2));
    }
}
