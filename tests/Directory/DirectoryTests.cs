/*
 * Integration tests cover the directory repositories for addresses, countries, currencies,
 * languages and categories, all run against the shared Db. The address and category tests check
 * merchant scoping: a record is reachable only through the merchant that owns it. The country,
 * currency and language tests seed rows directly through Db, then read them back through the
 * repository. Those assertions cover filtering by status, owner and keyword, along with sorting
 * and paging. The category tests also check the Ancestors chain stored on each record as
 * categories are created and moved.
 */
using TorroZo.Common;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Data.Platform.Tests.Directory;

public class AddressRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh merchant id and cannot
    /// match another test's records.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Stores_and_finds_a_contacts_addresses()
    {
        var repository = new AddressRepository(Db, Config);
        var contact = DbObjectId.NewId();
        // The address is created under both a contact and this merchant; the result is nullable,
        // hence the null-forgiving use below.
        var created = await repository.CreateAsync(new Address { OwnerContactId = contact, OwnerMerchantId = _merchant });

        Assert.False(created!.Id.IsNullOrEmpty());
        Assert.Equal(created.Id, (await repository.GetByIdAsync(created.Id))!.Id);
        Assert.Single(await repository.GetByContactIdAsync(contact, _merchant));
        Assert.True(await repository.ExistsAsync(created.Id, _merchant));
        // ExistsAsync also checks the merchant, so the same id under a fresh merchant id reports
        // false.
        Assert.False(await repository.ExistsAsync(created.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(created.Id));
        // A second delete of an id that is already gone reports false.
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
    }

    [Fact]
    public async Task Purpose_filter_matches_contact_or_customer_owner_of_the_merchant()
    {
        var repository = new AddressRepository(Db, Config);
        var owner = DbObjectId.NewId();
        // All four addresses share one owner id: one as a contact owner, two as a customer owner
        // for shipping and billing, and one under a different merchant.
        await repository.CreateAsync(new Address { OwnerContactId = owner, OwnerMerchantId = _merchant, AddressPurpose = AddressPurpose.Shipping });
        await repository.CreateAsync(new Address { OwnerCustomerId = owner, OwnerMerchantId = _merchant, AddressPurpose = AddressPurpose.Shipping });
        await repository.CreateAsync(new Address { OwnerCustomerId = owner, OwnerMerchantId = _merchant, AddressPurpose = AddressPurpose.Billing });
        await repository.CreateAsync(new Address { OwnerCustomerId = owner, OwnerMerchantId = DbObjectId.NewId(), AddressPurpose = AddressPurpose.Shipping });

        // Shipping matches both the contact-owned and the customer-owned address of this merchant,
        // giving 2; the other merchant's shipping address is left out.
        Assert.Equal(2, (await repository.GetByPurposeAsync(owner, AddressPurpose.Shipping, _merchant)).Count);
        Assert.Single(await repository.GetByPurposeAsync(owner, AddressPurpose.Billing, _merchant));
        // An empty merchant id matches none of the addresses.
        Assert.Empty(await repository.GetByPurposeAsync(owner, AddressPurpose.Billing, DbObjectId.Empty));
    }

    [Fact]
    public async Task Save_needs_an_id_and_create_replaces_a_given_one()
    {
        var repository = new AddressRepository(Db, Config);
        var given = DbObjectId.NewId();

        // Saving an address that has no id yields null.
        Assert.Null(await repository.SaveAsync(new Address()));
        var created = await repository.CreateAsync(new Address { Id = given, OwnerMerchantId = _merchant });
        // Create discards the supplied id and assigns a new one.
        Assert.NotEqual(given, created!.Id);
        created.AddressPurpose = AddressPurpose.Billing;
        await repository.SaveAsync(created);
        Assert.Equal(AddressPurpose.Billing, (await repository.GetByIdAsync(created.Id))!.AddressPurpose);
    }
}

public class CountryRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_active_countries_by_name_a_page_at_a_time()
    {
        // Seeds are written straight through Db and bypass the repository.
        foreach (var name in new[] { "Chile", "Austria", "Denmark", "Belgium" })
            await Db.Countries.ReplaceAsync(new Country { Id = DbObjectId.NewId(), Name = name }, true);
        // Albania is inactive, so it never appears, even though it would sort first by name.
        await Db.Countries.ReplaceAsync(new Country { Id = DbObjectId.NewId(), Name = "Albania", Status = CommonRecordStatus.Inactive }, true);
        var repository = new CountryRepository(Db, Config);

        // The active names in ascending order are Austria, Belgium, Chile, Denmark. PageIndex 1
        // with size 2 yields Chile and Denmark, so PageIndex counts from zero.
        var second = await repository.GetCountriesAsync(new CountryQuery { PageIndex = 1, PageSize = 2 });
        // A sort of 'name desc' with size 3 yields Denmark, Chile, Belgium.
        var descending = await repository.GetCountriesAsync(new CountryQuery { Sort = "name desc", PageSize = 3 });
        // A sort on a field the repository does not handle falls back to ascending name order, so
        // a page of one holds Austria.
        var unknownField = await repository.GetCountriesAsync(new CountryQuery { Sort = "code desc", PageSize = 1 });

        Assert.Equal(new[] { "Chile", "Denmark" }, second.Select(c => c.Name));
        Assert.Equal(new[] { "Denmark", "Chile", "Belgium" }, descending.Select(c => c.Name));
        Assert.Equal("Austria", Assert.Single(unknownField).Name);
        Assert.Equal("Belgium", (await repository.GetCountryByIdAsync(descending[2].Id))!.Name);
        // The empty id finds no country.
        Assert.Null(await repository.GetCountryByIdAsync(DbObjectId.Empty));
    }
}

public class CurrencyRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_a_merchants_currencies_and_the_system_ones_for_sites()
    {
        var merchant = DbObjectId.NewId();
        // Euro is system-defined, Dollar belongs to the merchant, Yen to another merchant, and
        // Krone to the merchant but is inactive.
        await Db.Currencies.ReplaceAsync(new Currency { Id = DbObjectId.NewId(), Name = "Euro", SystemDefined = true }, true);
        await Db.Currencies.ReplaceAsync(new Currency { Id = DbObjectId.NewId(), Name = "Dollar", OwnerMerchantId = merchant }, true);
        await Db.Currencies.ReplaceAsync(new Currency { Id = DbObjectId.NewId(), Name = "Yen", OwnerMerchantId = DbObjectId.NewId() }, true);
        await Db.Currencies.ReplaceAsync(new Currency { Id = DbObjectId.NewId(), Name = "Krone", OwnerMerchantId = merchant, Status = RecordStatus.Inactive }, true);
        var repository = new CurrencyRepository(Db, Config);

        // Without a merchant, every active currency comes back in name order: Dollar, Euro, Yen.
        // Inactive Krone is excluded.
        var all = await repository.GetCurrenciesAsync(new CurrencyQuery { PageSize = 10 });
        // Account currencies are the merchant's own active ones, which here is only Dollar.
        var merchants = await repository.GetAccountCurrenciesAsync(new CurrencyQuery { MerchantId = merchant, Sort = "name desc", PageSize = 10 });
        // Site currencies without a merchant are the system-defined ones. With a merchant, that
        // merchant's own are added, giving Dollar and Euro in name order.
        var site = await repository.GetSiteCurrenciesAsync(new CurrencyQuery { PageSize = 10 });
        var merchantSite = await repository.GetSiteCurrenciesAsync(new CurrencyQuery { MerchantId = merchant, PageSize = 10 });

        Assert.Equal(new[] { "Dollar", "Euro", "Yen" }, all.Select(c => c.Name));
        Assert.Equal("Dollar", Assert.Single(merchants).Name);
        Assert.Equal(new[] { "Euro" }, site.Select(c => c.Name));
        Assert.Equal(new[] { "Dollar", "Euro" }, merchantSite.Select(c => c.Name));
    }
}

public class LanguageRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_active_languages_whose_names_hold_the_keywords()
    {
        foreach (var name in new[] { "English", "Spanish", "Danish", "Polish" })
            await Db.Languages.ReplaceAsync(new Language { Id = DbObjectId.NewId(), Name = name }, true);
        // Old English also contains 'ish', but its inactive status filters it out.
        await Db.Languages.ReplaceAsync(new Language { Id = DbObjectId.NewId(), Name = "Old English", Status = RecordStatus.Inactive }, true);
        var repository = new LanguageRepository(Db, Config);

        // All four active names contain 'ish', so the keyword keeps every one of them, and 'name
        // desc' orders them Spanish, Polish, English, Danish.
        var languages = await repository.GetLanguagesAsync(new LanguageQuery { NameKeywords = "ish", Sort = "name desc" });

        Assert.Equal(new[] { "Spanish", "Polish", "English", "Danish" }, languages.Select(l => l.Name));
    }
}

public class CategoryRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Creates a category for the test merchant unless another merchant is given; the parent's id,
    /// if any, becomes ParentId.
    /// </summary>
    private Task<Category<CategoryData>> Create(CategoryRepository<CategoryData> repository, int sortOrder,
        Category<CategoryData>? parent = null, string? purpose = null, DbObjectId? merchant = null)
        => repository.CreateAsync(new Category<CategoryData>
        {
            OwnerMerchantId = merchant ?? _merchant, ParentId = parent?.Id, SortOrder = sortOrder, Purpose = purpose
        });

    [Fact]
    public async Task Builds_the_ancestor_chain_and_finds_a_subtree()
    {
        var repository = new CategoryRepository<CategoryData>(Db, Config);
        var root = await Create(repository, 1);
        var child = await Create(repository, 2, root);
        var grandchild = await Create(repository, 3, child);

        // A root has null Ancestors, not an empty list. A deeper category lists ids from the root
        // down and excludes itself.
        Assert.Null(root.Ancestors);
        Assert.Equal(new[] { root.Id, child.Id }, grandchild.Ancestors);
        // GetCategoryWithAncestorsAsync returns the chain root first and the category itself last.
        Assert.Equal(new[] { root.Id, child.Id, grandchild.Id },
            (await repository.GetCategoryWithAncestorsAsync(grandchild.Id, _merchant)).Select(c => c.Id));
        // Root's descendants are child and grandchild; root itself is not counted.
        Assert.Equal(2, (await repository.GetDescendantsAsync(root.Id, _merchant)).Count);
        Assert.Equal(child.Id, Assert.Single(await repository.GetByParentIdAsync(_merchant, root.Id)).Id);
        Assert.Equal(root.Id, Assert.Single(await repository.GetRootCategoriesAsync(_merchant)).Id);
    }

    [Fact]
    public async Task Moving_a_category_rebuilds_its_descendants_chains()
    {
        var repository = new CategoryRepository<CategoryData>(Db, Config);
        var first = await Create(repository, 1);
        var second = await Create(repository, 2);
        var child = await Create(repository, 3, first);
        var grandchild = await Create(repository, 4, child);

        // Moving child under second must rewrite child's chain and also grandchild's, which passes
        // through child.
        child.ParentId = second.Id;
        await repository.UpdateAsync(child);

        Assert.Equal(new[] { second.Id }, (await repository.GetByIdAsync(child.Id, _merchant))!.Ancestors);
        Assert.Equal(new[] { second.Id, child.Id }, (await repository.GetByIdAsync(grandchild.Id, _merchant))!.Ancestors);
        // After the move, first no longer has any descendants.
        Assert.Empty(await repository.GetDescendantsAsync(first.Id, _merchant));

        child.ParentId = null;
        await repository.UpdateAsync(child);
        // When child becomes a root, grandchild's chain shrinks to child alone.
        Assert.Equal(new[] { child.Id }, (await repository.GetByIdAsync(grandchild.Id, _merchant))!.Ancestors);

        // first, stored before grandchild, now sits below it: moving child must rebuild grandchild's chain first.
        first.ParentId = grandchild.Id;
        await repository.UpdateAsync(first);
        child.ParentId = second.Id;
        await repository.UpdateAsync(child);
        // After child moves under second, first's chain must carry the full path second, child,
        // grandchild.
        Assert.Equal(new[] { second.Id, child.Id, grandchild.Id }, (await repository.GetByIdAsync(first.Id, _merchant))!.Ancestors);
    }

    [Fact]
    public async Task Keeps_each_merchants_categories_apart_and_filters_by_purpose()
    {
        var repository = new CategoryRepository<CategoryData>(Db, Config);
        var other = DbObjectId.NewId();
        // menu has sort order 2 and blog, created after it, has sort order 1.
        var menu = await Create(repository, 2, purpose: "menu");
        await Create(repository, 1, purpose: "blog");
        var foreign = await Create(repository, 1, purpose: "menu", merchant: other);

        // The two categories come back blog first, then menu, and the other merchant's category is
        // excluded.
        Assert.Equal(new[] { "blog", "menu" }, (await repository.GetAllAsync(_merchant)).Select(c => c.Purpose));
        // Filtering the roots by purpose leaves only menu.
        Assert.Equal(menu.Id, Assert.Single(await repository.GetRootCategoriesAsync(_merchant, "menu")).Id);
        Assert.Null(await repository.GetByIdAsync(foreign.Id, _merchant));
        Assert.Empty(await repository.GetByIdsAsync(new[] { foreign.Id }, _merchant));
        // Delete is scoped by merchant: it returns false for the wrong merchant and true for the
        // owner.
        Assert.False(await repository.DeleteAsync(foreign.Id, _merchant));
        Assert.True(await repository.DeleteAsync(foreign.Id, other));
    }
}
