/*
 * Tests the tenant-scoped tax rate and tax profile repositories. Each repository takes a tenant
 * context, and For builds one bound to a fixed tenant id. A repository built without a context
 * only sees records it created itself. The first test of each pair runs the create, find, update
 * and delete cycle. The second shows that reads, updates and deletes from another tenant, or from
 * the repository without a context, never reach a record they do not own.
 */
using TorroZo.Biz.Tax;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Biz.Tax;

namespace TorroZo.Data.Platform.Tests.Tax;

public class TaxRateRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private TaxRateRepository For(string? tenant) => new(Db, Config, new StaticTenantContext(tenant));

    [Fact]
    public async Task Stores_lists_updates_and_deletes_a_tenants_rates()
    {
        ITaxRateRepository repository = For("t1");
        var rate = (await repository.CreateAsync(new TaxRate { CountryCode = "DE", TaxClass = TaxClass.Standard, Rate = 19m, IsActive = true }))!;
        await repository.CreateAsync(new TaxRate { CountryCode = "DE", TaxClass = TaxClass.Reduced, Rate = 7m, IsActive = true });
        await repository.CreateAsync(new TaxRate { CountryCode = "FR", TaxClass = TaxClass.Standard, Rate = 20m });

        // CreateAsync stamps the context's tenant onto the rate.
        Assert.Equal("t1", rate.TenantId);
        Assert.Equal(3, (await repository.ListAsync()).Count);
        // Only the two German rates are active, so the two filters together leave both of them;
        // adding TaxClass.Standard leaves the 19% rate alone.
        Assert.Equal(2, (await repository.ListAsync(isActive: true, countryCode: "DE")).Count);
        Assert.Equal(19m, Assert.Single(await repository.ListAsync(true, "DE", TaxClass.Standard)).Rate);
        rate.Rate = 21m;
        Assert.True(await repository.UpdateAsync(rate));
        Assert.Equal(21m, (await repository.GetByIdAsync(rate.Id.ToString()))!.Rate);
        // An id that cannot be parsed gives null rather than an exception.
        Assert.Null(await repository.GetByIdAsync("short"));
        Assert.True(await repository.DeleteAsync(rate.Id.ToString()));
        Assert.False(await repository.DeleteAsync(rate.Id.ToString()));
    }

    [Fact]
    public async Task One_tenant_never_sees_anothers_rates()
    {
        var rate = (await For("t1").CreateAsync(new TaxRate { CountryCode = "DE", Rate = 19m }))!;
        var other = For("t2");
        var untenanted = new TaxRateRepository(Db, Config);

        Assert.Empty(await other.ListAsync());
        Assert.Null(await other.GetByIdAsync(rate.Id.ToString()));
        rate.Rate = 0m;
        // The update from t2 is refused, so the stored rate stays at 19 although the in-memory
        // copy now holds 0, as the last assertion confirms.
        Assert.False(await other.UpdateAsync(rate));
        Assert.False(await other.DeleteAsync(rate.Id.ToString()));
        // The repository without a tenant context sees none of t1's rates, and afterwards only the
        // one rate it created itself.
        Assert.Empty(await untenanted.ListAsync());
        var own = (await untenanted.CreateAsync(new TaxRate { CountryCode = "FR" }))!;
        Assert.Equal(own.Id, Assert.Single(await untenanted.ListAsync()).Id);
        Assert.Equal(19m, Assert.Single(await For("t1").ListAsync()).Rate);
    }
}

public class TaxProfileRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private TaxProfileRepository For(string? tenant) => new(Db, Config, new StaticTenantContext(tenant));

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_tenants_profile()
    {
        ITaxProfileRepository repository = For("t1");
        var profile = (await repository.CreateAsync(new TaxProfile { Name = "EU" }))!;

        // GetByTenantIdAsync finds the profile that was created under t1.
        Assert.Equal(profile.Id, (await repository.GetByTenantIdAsync("t1"))!.Id);
        profile.Name = "EU VAT";
        Assert.True(await repository.UpdateAsync(profile));
        var stored = (await repository.GetByIdAsync(profile.Id.ToString()))!;
        Assert.Equal("EU VAT", stored.Name);
        // UpdateAsync also sets UpdatedAt on the stored profile.
        Assert.NotNull(stored.UpdatedAt);
        Assert.True(await repository.DeleteAsync(profile.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(profile.Id.ToString()));
    }

    [Fact]
    public async Task One_tenant_never_sees_anothers_profile()
    {
        var profile = (await For("t1").CreateAsync(new TaxProfile { Name = "EU" }))!;
        var other = For("t2");
        var untenanted = new TaxProfileRepository(Db, Config);

        // Even when asked for t1 by name, the t2 repository returns nothing, so its own tenant
        // scope wins over the argument.
        Assert.Null(await other.GetByTenantIdAsync("t1"));
        Assert.Null(await other.GetByIdAsync(profile.Id.ToString()));
        Assert.False(await other.UpdateAsync(profile));
        Assert.False(await other.DeleteAsync(profile.Id.ToString()));
        var own = (await untenanted.CreateAsync(new TaxProfile { Name = "Home" }))!;
        Assert.Equal(own.Id, (await untenanted.GetByIdAsync(own.Id.ToString()))!.Id);
        // The repository without a context sees its own profile but not t1's.
        Assert.Null(await untenanted.GetByIdAsync(profile.Id.ToString()));
    }
}
