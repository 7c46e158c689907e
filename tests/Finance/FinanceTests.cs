/*
 * Integration tests use each finance repository (expenses, invoices and payments) through its
 * interface, against the shared Db. They cover create, read, update and delete round trips as well
 * as the list filters. The filters include expense category and invoice status text matched
 * without regard to case, customer and invoice ids given as strings, and page-based paging.
 */
using TorroZo.Biz.Finance;
using TorroZo.Data.Platform.Biz.Finance;
using FinancePaymentRepository = TorroZo.Data.Platform.Biz.Finance.PaymentRepository;

namespace TorroZo.Data.Platform.Tests.Finance;

public class ExpenseRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_lists_by_category_updates_and_deletes_expenses()
    {
        IExpenseRepository repository = new ExpenseRepository(Db, Config);
        var travel = await repository.CreateAsync(new Expense { Category = "Travel", Amount = 100m });
        await repository.CreateAsync(new Expense { Category = "Office", Amount = 5m });

        // 'travel' finds the 'Travel' expense, so the category filter ignores case.
        Assert.Equal(travel.Id, Assert.Single(await repository.ListAsync(category: "travel")).Id);
        // A whitespace-only category applies no filter, so both expenses come back.
        Assert.Equal(2, (await repository.ListAsync(category: " ")).Count);
        travel.Amount = 120m;
        Assert.True(await repository.UpdateAsync(travel));
        Assert.Equal(120m, (await repository.GetByIdAsync(travel.Id.ToString())).Amount);
        Assert.True(await repository.DeleteAsync(travel.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(travel.Id.ToString()));
    }
}

public class InvoiceRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_lists_by_customer_and_status_text_updates_and_deletes_invoices()
    {
        IInvoiceRepository repository = new InvoiceRepository(Db, Config);
        var customer = DbObjectId.NewId();
        var paid = await repository.CreateAsync(new Invoice { CustomerId = customer, Status = InvoiceStatus.Paid, Amount = 10m });
        await repository.CreateAsync(new Invoice { CustomerId = customer, Status = InvoiceStatus.Sent });
        await repository.CreateAsync(new Invoice { CustomerId = DbObjectId.NewId(), Status = InvoiceStatus.Paid });

        // Status text 'PAID' matches InvoiceStatus.Paid, and combined with the customer id it
        // leaves a single invoice.
        Assert.Equal(paid.Id, Assert.Single(await repository.ListAsync(customerId: customer.ToString(), status: "PAID")).Id);
        // Across all customers, two invoices are Paid.
        Assert.Equal(2, (await repository.ListAsync(status: "paid")).Count);
        // An unparsable customer id gives an empty list rather than an error.
        Assert.Empty(await repository.ListAsync(customerId: "not-an-id"));
        paid.Status = InvoiceStatus.Cancelled;
        Assert.True(await repository.UpdateAsync(paid));
        Assert.Equal(InvoiceStatus.Cancelled, (await repository.GetByIdAsync(paid.Id.ToString())).Status);
        Assert.True(await repository.DeleteAsync(paid.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(paid.Id.ToString()));
    }
}

public class FinancePaymentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_and_lists_an_invoices_payments()
    {
        IPaymentRepository repository = new FinancePaymentRepository(Db, Config);
        var invoice = DbObjectId.NewId();
        var payment = await repository.CreateAsync(new Payment { InvoiceId = invoice, Amount = 7m });
        await repository.CreateAsync(new Payment { InvoiceId = DbObjectId.NewId(), Amount = 3m });

        Assert.Equal(7m, (await repository.GetByIdAsync(payment.Id.ToString())).Amount);
        Assert.Equal(payment.Id, Assert.Single(await repository.ListAsync(invoiceId: invoice.ToString())).Id);
        // Page 2 of size 1 over the two payments holds exactly one, so pages are numbered from
        // one.
        Assert.Single(await repository.ListAsync(page: 2, pageSize: 1));
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
    }
}
