/*
 * Integration tests run the customer repository and the tenant-scoped erasure-job repository
 * against the database that DbTest provides, and each test builds its repositories from the shared
 * Db and Config. The customer tests run a create, read, update and delete round trip, then check
 * search and paging over names and email. The erasure-job tests get their repositories through
 * For, which binds a fixed tenant context. They check that new jobs carry that tenant, that
 * another tenant can neither read nor update them, and that a lost-tenant job is failed only once.
 */
using MongoDB.Driver;
using TorroZo.Biz.Customers;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Biz.Customers;

namespace TorroZo.Data.Platform.Tests.Customers;

public class CustomerRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_customer()
    {
        ICustomerRepository repository = new CustomerRepository(Db, Config);
        // CreateAsync returns the stored customer with its Id filled in. GetByIdAsync and
        // DeleteAsync take the string form of that Id.
        var customer = await repository.CreateAsync(new Customer { FirstName = "Ann", LastName = "Lee", Email = "ann@lee.test" });
        var id = customer.Id.ToString();

        Assert.Equal("Ann", (await repository.GetByEmailAsync("ann@lee.test")).FirstName);
        customer.LastName = "Ray";
        Assert.True(await repository.UpdateAsync(customer));
        Assert.Equal("Ray", (await repository.GetByIdAsync(id)).LastName);
        // Querying Db.Customers directly confirms that the record the repository wrote is the one
        // matched by email, not only what the repository itself reports.
        Assert.Equal(customer.Id, (await Db.Customers.Where(c => c.Email == "ann@lee.test").FetchAsync())!.Id);
        Assert.True(await repository.DeleteAsync(id));
        // After a successful delete, the lookup by id yields null rather than throwing.
        Assert.Null(await repository.GetByIdAsync(id));
    }

    [Fact]
    public async Task List_searches_first_name_last_name_and_email_ignoring_case()
    {
        var repository = new CustomerRepository(Db, Config);
        await repository.CreateAsync(new Customer { FirstName = "Ann", LastName = "Lee", Email = "ann@x.test" });
        await repository.CreateAsync(new Customer { FirstName = "Bob", LastName = "Annan", Email = "bob@x.test" });
        await repository.CreateAsync(new Customer { FirstName = "Cy", LastName = "Moe", Email = "cy@ANN.test" });
        await repository.CreateAsync(new Customer { FirstName = "Di", LastName = "Poe", Email = "di@x.test" });

        // 'ANN' matches Ann's first name, Annan's last name and Cy's upper-case email domain, so
        // three of the four match and Di matches nothing; case is ignored throughout.
        Assert.Equal(3, (await repository.ListAsync(search: "ANN")).Count);
        // Page 2 of size 2 over the three matches holds only the third match, Cy.
        Assert.Equal("Cy", Assert.Single(await repository.ListAsync(2, 2, "ann")).FirstName);
        // With no search and default paging, all four customers come back.
        Assert.Equal(4, (await repository.ListAsync()).Count);
    }
}

public class CustomerErasureJobRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Each call builds a fresh repository bound to the given tenant through StaticTenantContext;
    /// null gives an untenanted repository.
    /// </summary>
    private CustomerErasureJobRepository For(string? tenant) => new(Db, Config, new StaticTenantContext(tenant));

    [Fact]
    public async Task Stores_finds_and_updates_a_tenants_jobs()
    {
        var repository = For("t1");
        var customer = DbObjectId.NewId();
        var first = new CustomerErasureJob { RequestId = "r1", CustomerId = customer };
        // Two jobs share request id r1 and the same customer, so the test can show which one a
        // lookup returns and how a list orders them.
        var second = new CustomerErasureJob { RequestId = "r1", CustomerId = customer };
        Assert.True(await repository.CreateAsync(first));
        Assert.True(await repository.CreateAsync(second));

        // Create writes the bound tenant into Region on the object that was passed in.
        Assert.Equal("t1", first.Region);
        // With a duplicated request id, the lookup returns the job created later.
        Assert.Equal(second.Id, (await repository.GetByRequestIdAsync("r1"))!.Id);
        // Jobs for a customer are listed newest first, so second comes before first.
        Assert.Equal(new[] { second.Id, first.Id }, (await repository.ListByCustomerAsync(customer.ToString())).Select(j => j.Id));
        first.Status = ErasureJobStatus.InProgress;
        Assert.True(await repository.UpdateAsync(first));
        Assert.Equal(ErasureJobStatus.InProgress, (await repository.GetByIdAsync(first.Id.ToString()))!.Status);
        // An id that does not parse as an object id yields null or an empty list instead of an
        // exception.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.Empty(await repository.ListByCustomerAsync("not-an-id"));
    }

    [Fact]
    public async Task One_tenant_never_reaches_anothers_jobs()
    {
        var job = new CustomerErasureJob { RequestId = "r1", CustomerId = DbObjectId.NewId() };
        await For("t1").CreateAsync(job);
        var other = For("t2");

        Assert.Null(await other.GetByIdAsync(job.Id.ToString()));
        Assert.Null(await other.GetByRequestIdAsync("r1"));
        // A read across tenants quietly returns null, but an update of another tenant's job throws
        // TorroZoException with status 403.
        var refused = await Assert.ThrowsAsync<TorroZoException>(() => other.UpdateAsync(job));
        Assert.Equal(403, refused.StatusCode);
        // BindTenant rebinds an existing repository, after which tenant t1's job becomes visible
        // through it.
        other.BindTenant("t1");
        Assert.NotNull(await other.GetByRequestIdAsync("r1"));
        var untenanted = For(null);
        var own = new CustomerErasureJob { RequestId = "r2" };
        await untenanted.CreateAsync(own);
        // An untenanted repository does not see t1's job, yet it finds its own untenanted job.
        Assert.Null(await untenanted.GetByRequestIdAsync("r1"));
        Assert.Equal(own.Id, (await untenanted.GetByRequestIdAsync("r2"))!.Id);
    }

    [Fact]
    public async Task A_lost_tenants_job_in_progress_is_failed_once()
    {
        var repository = For("t1");
        var running = new CustomerErasureJob { RequestId = "r1", Status = ErasureJobStatus.InProgress };
        var pending = new CustomerErasureJob { RequestId = "r2" };
        var untenanted = new CustomerErasureJob { RequestId = "r3", Status = ErasureJobStatus.InProgress };
        await repository.CreateAsync(running);
        await repository.CreateAsync(pending);
        await For(null).CreateAsync(untenanted);
        var lost = For(null);

        // MarkLostTenantJobFailedAsync returns the request id only for an in-progress job that has
        // a tenant. A second call on the same job, a pending job, an untenanted job and an
        // unparsable id all give null.
        Assert.Equal("r1", await lost.MarkLostTenantJobFailedAsync(running.Id.ToString()));
        Assert.Null(await lost.MarkLostTenantJobFailedAsync(running.Id.ToString()));
        Assert.Null(await lost.MarkLostTenantJobFailedAsync(pending.Id.ToString()));
        Assert.Null(await lost.MarkLostTenantJobFailedAsync(untenanted.Id.ToString()));
        Assert.Null(await lost.MarkLostTenantJobFailedAsync("not-an-id"));
        var failed = (await repository.GetByIdAsync(running.Id.ToString()))!;
        Assert.Equal(ErasureJobStatus.Failed, failed.Status);
        // The failed job holds the LostTenantFailReason constant as its only failed step and has a
        // completion time set.
        Assert.Equal(new[] { CustomerErasureJobRepository.LostTenantFailReason }, failed.FailedSteps);
        Assert.NotNull(failed.CompletedAtUtc);
    }
}
