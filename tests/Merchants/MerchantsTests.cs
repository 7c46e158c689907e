/*
 * Integration tests check the merchant and tenant repositories against the test database. They
 * cover create, lookup by id or email, listing with case-insensitive search, a status filter and
 * paging, then update and delete. One test checks that the repository's Merchant records and the
 * account Merchant read through Db.Merchants share one collection, each side reading what the
 * other wrote.
 */
using TorroZo.Biz.Merchants;
using TorroZo.Data.Platform.Biz.Merchants;
using TorroZo.Data.Platform.Biz.Tenant;
using AccountMerchant = TorroZo.Common.Platform.Accounts.Merchant;

namespace TorroZo.Data.Platform.Tests.Merchants;

public class MerchantRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_merchant()
    {
        IMerchantRepository repository = new MerchantRepository(Db, Config);
        var merchant = await repository.CreateAsync(new Merchant { Name = "Acme", Email = "a@acme.test", Status = MerchantStatus.Pending });
        var id = merchant.Id.ToString();

        Assert.Equal("Acme", (await repository.GetByEmailAsync("a@acme.test")).Name);
        merchant.Status = MerchantStatus.Active;
        Assert.True(await repository.UpdateAsync(merchant));
        Assert.Equal(MerchantStatus.Active, (await repository.GetByIdAsync(id)).Status);
        // An id string that does not parse gives null rather than an error.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.True(await repository.DeleteAsync(id));
        Assert.Null(await repository.GetByIdAsync(id));
    }

    [Fact]
    public async Task List_searches_names_ignoring_case_filters_status_and_pages()
    {
        var repository = new MerchantRepository(Db, Config);
        foreach (var (name, status) in new[] { ("Blue Shop", MerchantStatus.Active), ("Red shop", MerchantStatus.Active), ("Green", MerchantStatus.Active), ("SHOP three", MerchantStatus.Inactive) })
            await repository.CreateAsync(new Merchant { Name = name, Status = status });

        // Search ignores case: Blue Shop, Red shop and SHOP three all match "shop", and Green does
        // not.
        Assert.Equal(3, (await repository.ListAsync(search: "shop")).Count);
        Assert.Equal(new[] { "Blue Shop", "Red shop" }, (await repository.ListAsync(search: "shop", status: MerchantStatus.Active)).Select(m => m.Name));
        // Three merchants are Active; page 2 of size 2 holds only the third one, Green.
        Assert.Equal(new[] { "Green" }, (await repository.ListAsync(2, 2, status: MerchantStatus.Active)).Select(m => m.Name));
        Assert.Single(await repository.ListAsync(status: MerchantStatus.Inactive));
    }

    [Fact]
    public async Task Shares_the_merchants_with_the_account_merchants()
    {
        var repository = new MerchantRepository(Db, Config);
        var merchant = await repository.CreateAsync(new Merchant { Name = "Acme", Status = MerchantStatus.Active, Region = "eu" });
        var account = new AccountMerchant { Id = DbObjectId.NewId(), Name = "Other", CompanyName = "Other Ltd", Status = EntityStatus.Active };
        await Db.Merchants.InsertAsync(account);

        // A merchant written by the repository reads back through the account model with
        // EntityStatus.Active, and an account merchant inserted directly is found by the
        // repository.
        var read = await Db.Merchants.Where(m => m.Id == merchant.Id).FetchAsync();
        Assert.Equal(EntityStatus.Active, read!.Status);
        Assert.Equal("Other", (await repository.GetByIdAsync(account.Id.ToString())).Name);
    }
}

public class TenantRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_searches_updates_and_deletes_tenants()
    {
        ITenantRepository repository = new TenantRepository(Db, Config);
        var acme = await repository.CreateAsync(new TorroZo.Biz.Tenant.Tenant { Name = "Acme", Domain = "acme.test" });
        await repository.CreateAsync(new TorroZo.Biz.Tenant.Tenant { Name = "Globex", Domain = "globex.test" });
        await repository.CreateAsync(new TorroZo.Biz.Tenant.Tenant { Name = "Initech" });

        Assert.Equal("Acme", (await repository.GetByIdAsync(acme.Id.ToString()))!.Name);
        // Search covers domains and ignores case: ".TEST" matches acme.test and globex.test, while
        // Initech has no domain.
        Assert.Equal(2, (await repository.ListAsync(search: ".TEST")).Count);
        Assert.Equal("Globex", Assert.Single(await repository.ListAsync(search: "glob")).Name);
        // Page 2 of size 2 over the three tenants holds the third one created, Initech.
        Assert.Equal("Initech", Assert.Single(await repository.ListAsync(2, 2)).Name);
        acme.Domain = "acme.example";
        Assert.True(await repository.UpdateAsync(acme));
        Assert.Equal("acme.example", (await repository.GetByIdAsync(acme.Id.ToString()))!.Domain);
        Assert.True(await repository.DeleteAsync(acme.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(acme.Id.ToString()));
    }
}
