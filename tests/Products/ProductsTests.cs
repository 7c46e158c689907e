/*
 * Integration tests for the product-area repositories: brands, product tags, prices, tier prices,
 * products and product performances. Each class derives from DbTest and builds its repository from
 * the inherited Db and Config. Each test seeds records, either through the repository's create
 * method or straight into a Db collection. It then asserts filtering, ordering, paging, counts and
 * what comes back for unknown or malformed ids. Exact-count assertions assume the database holds
 * only what the test itself seeded.
 */
using TorroZo.Biz.Products;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Data.Platform.Helpers;
using RecordStatus = TorroZo.Enums.RecordStatus;

namespace TorroZo.Data.Platform.Tests.Products;

public class BrandRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Without a manufacturer, TagData stays null, so a brand like "Bare" has no BrandData at all;
    /// the manufacturer filter must cope with that.
    /// </summary>
    private static Tag<BrandData> Brand(string name, EntityStatus status, DbObjectId? manufacturer = null)
        => new() { Name = name, Status = status, TagData = manufacturer == null ? null : new BrandData { ManufacturerId = manufacturer } };

    [Fact]
    public async Task Lists_verified_brands_by_name_and_finds_any_by_id_or_name()
    {
        var repository = new BrandRepository(Db, Config);
        // Zeta is created before Alpha, so the expected Alpha-then-Zeta order below shows sorting
        // by name, not by insertion.
        var zeta = await repository.CreateAsync(Brand("Zeta", EntityStatus.VerifiedAndActive));
        await repository.CreateAsync(Brand("Alpha", EntityStatus.VerifiedAndActive));
        var pending = await repository.CreateAsync(Brand("Beta", EntityStatus.Pending));
        // A product tag lives in its own collection, never among the brands.
        await Db.ProductTags.InsertAsync(new Tag<ProductTagData> { Name = "Gamma", Status = EntityStatus.VerifiedAndActive });

        // Beta is left out because it is Pending, and Gamma because it sits in the product-tag
        // collection; only VerifiedAndActive brands are listed.
        Assert.Equal(new[] { "Alpha", "Zeta" }, (await repository.GetBrandsAsync()).Select(b => b.Name));
        // Lookup by id string and by name still finds the Pending brand, so neither applies the
        // listing's status filter.
        Assert.Equal("Beta", (await repository.GetBrandAsync(pending.Id.ToString()))!.Name);
        Assert.Equal(pending.Id, (await repository.GetBrandByNameAsync("Beta"))!.Id);

        // Changing Zeta to Inactive and saving it must remove it from the list, which shows that
        // UpdateAsync persists the status.
        zeta.Status = EntityStatus.Inactive;
        await repository.UpdateAsync(zeta);
        Assert.Equal("Alpha", Assert.Single(await repository.GetBrandsAsync()).Name);
    }

    [Fact]
    public async Task Brands_of_a_manufacturer_are_its_verified_ones()
    {
        var repository = new BrandRepository(Db, Config);
        var maker = DbObjectId.NewId();
        await repository.CreateAsync(Brand("Own", EntityStatus.VerifiedAndActive, maker));
        await repository.CreateAsync(Brand("Unverified", EntityStatus.Active, maker));
        await repository.CreateAsync(Brand("Other", EntityStatus.VerifiedAndActive, DbObjectId.NewId()));
        await repository.CreateAsync(Brand("Bare", EntityStatus.VerifiedAndActive));

        // Only "Own" qualifies: "Unverified" is merely Active, "Other" has a different
        // manufacturer and "Bare" has no BrandData.
        Assert.Equal("Own", Assert.Single(await repository.GetBrandsByManufacturerAsync(maker.ToString())).Name);
    }

    [Fact]
    public async Task A_malformed_id_gives_null_for_a_brand_and_throws_for_a_manufacturer()
    {
        var repository = new BrandRepository(Db, Config);

        // A malformed id and a well-formed but unknown id both give null for a single brand,
        // whereas the manufacturer lookup on the next line throws ArgumentException.
        Assert.Null(await repository.GetBrandAsync("not-an-id"));
        Assert.Null(await repository.GetBrandAsync(DbObjectId.NewId().ToString()));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetBrandsByManufacturerAsync("not-an-id"));
    }
}

public class TagRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_active_tags_by_name_for_a_product_and_keywords()
    {
        var product = DbObjectId.NewId();
        // Two active tags and one inactive tag belong to the product; a second active "sale"
        // belongs to another owner.
        foreach (var (name, status, owner) in new[]
                 {
                     ("sale", EntityStatus.Active, product), ("new", EntityStatus.Active, product),
                     ("sale-old", EntityStatus.Inactive, product), ("sale", EntityStatus.Active, DbObjectId.NewId())
                 })
            await Db.ProductTags.InsertAsync(new Tag<ProductTagData> { Name = name, Status = status, TagData = new ProductTagData { OwnerEntityId = owner } });
        // "bare" has no TagData and so no owner.
        await Db.ProductTags.InsertAsync(new Tag<ProductTagData> { Name = "bare", Status = EntityStatus.Active });
        var repository = new TagRepository(Db, Config);

        // An empty query returns every active tag sorted by name, including the ownerless one and
        // both "sale" tags of different owners; the inactive "sale-old" is dropped.
        Assert.Equal(new[] { "bare", "new", "sale", "sale" }, (await repository.GetProductTagsAsync(new ProductTagQuery())).Select(t => t.Name));
        Assert.Equal(new[] { "new", "sale" }, (await repository.GetProductTagsAsync(new ProductTagQuery { ProductId = product })).Select(t => t.Name));
        // The partial keyword "sal" matches only the product's active "sale", since "sale-old" is
        // inactive.
        Assert.Single(await repository.GetProductTagsAsync(new ProductTagQuery { ProductId = product, NameKeywords = "sal" }));
    }
}

public class PriceRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own product id.
    /// </summary>
    private readonly DbObjectId _product = DbObjectId.NewId();

    // Creation times are kept to the millisecond: each price is created a little after the last.
    private async Task<Price> CreateAsync(PriceRepository repository, Price price)
    {
        // This keeps creation times distinct, so the newest-first ordering the tests check cannot
        // tie.
        await Task.Delay(5);
        return await repository.CreatePriceAsync(price);
    }

    [Fact]
    public async Task The_current_price_is_the_newest_in_force_for_the_purpose()
    {
        var repository = new PriceRepository(Db, Config);
        // Capturing now once keeps all the relative validity windows consistent with each other.
        var now = DateTime.UtcNow;
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 10m });
        var newer = await CreateAsync(repository, new Price { ProductId = _product, Amount = 9.5m, ValidFromUtc = now.AddDays(-1) });
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 8m, ValidFromUtc = now.AddDays(1) });
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 7m, PricePurpose = PricePurpose.Sale, ValidUntilUtc = now.AddDays(-1) });

        // At now, 10 and 9.5 are both in force, 8 starts tomorrow and 7 has another purpose; the
        // newer of the two in-force prices, 9.5, wins.
        Assert.Equal(9.5m, (await repository.GetCurrentPriceAsync(_product))!.Amount);
        // Two days ahead, the 8 price has started and is the newest in force.
        Assert.Equal(8m, (await repository.GetCurrentPriceAsync(_product, validAt: now.AddDays(2)))!.Amount);
        // The only Sale price expired yesterday, and default-purpose prices are not used for Sale,
        // so the result is null.
        Assert.Null(await repository.GetCurrentPriceAsync(_product, pricePurpose: PricePurpose.Sale));
        // Two days back, the Sale price has no start bound and has not yet expired, so 7 is in
        // force.
        Assert.Equal(7m, (await repository.GetCurrentPriceAsync(_product, pricePurpose: PricePurpose.Sale, validAt: now.AddDays(-2)))!.Amount);
        Assert.Null(await repository.GetCurrentPriceAsync(DbObjectId.NewId()));

        newer.Amount = 9m;
        // Updating an existing price returns non-null, while an unknown id gives null.
        Assert.NotNull(await repository.UpdatePriceAsync(newer));
        Assert.Equal(9m, (await repository.GetCurrentPriceAsync(_product))!.Amount);
        Assert.Null(await repository.UpdatePriceAsync(new Price { Id = DbObjectId.NewId() }));
    }

    [Fact]
    public async Task Product_and_variant_prices_come_by_purpose_newest_first()
    {
        var repository = new PriceRepository(Db, Config);
        var variant = DbObjectId.NewId();
        await CreateAsync(repository, new Price { ProductId = _product, PricePurpose = PricePurpose.Sale, Amount = 1m });
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 2m });
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 3m });
        await CreateAsync(repository, new Price { ProductId = _product, Amount = 4m, ValidUntilUtc = DateTime.UtcNow.AddDays(-1) });
        await CreateAsync(repository, new Price { ProductId = _product, ProductVariantId = variant, Amount = 5m });

        // The expired 4 is left out, and the variant price counts here because it also carries
        // ProductId; the rest come newest first.
        Assert.Equal(new[] { 5m, 3m, 2m, 1m }, (await repository.GetProductPricesAsync(_product)).Select(p => p.Amount));
        Assert.Equal(5m, Assert.Single(await repository.GetVariantPricesAsync(variant)).Amount);
    }
}

public class TierPriceRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_active_tiers_from_the_smallest_quantity()
    {
        // Tiers are inserted out of order with one inactive 10 tier. Amount is 100 divided by the
        // lower bound, for example 2 for 50, and no assertion depends on it.
        foreach (var (from, status) in new[] { (50, EntityStatus.Active), (1, EntityStatus.Active), (10, EntityStatus.Inactive), (10, EntityStatus.Active) })
            await Db.ProductTierPrices.InsertAsync(new ProductTierPrice { LowestRange = from, Status = status, Amount = 100m / from });

        var tiers = await new TierPriceRepository(Db, Config).GetTierPricesAsync(new PriceQuery());

        // The inactive 10 tier is dropped and the rest ascend by LowestRange.
        Assert.Equal(new[] { 1, 10, 50 }, tiers.Cast<ProductTierPrice>().Select(t => t.LowestRange));
        // Reading tiers writes nothing to the Prices collection.
        Assert.Equal(0, await Db.Prices.CountAsync());

        var product = DbObjectId.NewId();
        await Db.ProductTierPrices.InsertAsync(new ProductTierPrice { ProductId = product, LowestRange = 5, Status = EntityStatus.Active, Amount = 20m });
        // A ProductId query returns only that product's tier, not the earlier tiers that have no
        // product.
        var productTiers = await new TierPriceRepository(Db, Config).GetTierPricesAsync(new PriceQuery { ProductId = product });
        Assert.Equal(5, Assert.Single(productTiers.Cast<ProductTierPrice>()).LowestRange);
    }
}

public class ProductRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_reads_updates_and_deletes_a_product()
    {
        var repository = new ProductRepository(Db, Config);
        var product = await repository.CreateAsync(new Product { Name = "Lamp", Description = "Brass" });

        Assert.Equal("Brass", (await repository.GetByIdAsync(product.Id.ToString()))!.Description);
        product.Name = "Desk lamp";
        Assert.True(await repository.UpdateAsync(product));
        Assert.Equal("Desk lamp", (await repository.GetByIdAsync(product.Id.ToString()))!.Name);
        // After deletion the read gives null; a malformed id gives null from GetByIdAsync and
        // false from DeleteAsync instead of throwing.
        Assert.True(await repository.DeleteAsync(product.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(product.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.False(await repository.DeleteAsync("not-an-id"));
    }

    [Fact]
    public async Task Pages_search_and_category_filter_agree_with_the_count()
    {
        var repository = new ProductRepository(Db, Config);
        // Seven products in all: Pan 1–5 in kitchen, a Kettle mentioning "PAN" only in its
        // description under another category, and a Chair with no category.
        var kitchen = DbObjectId.NewId();
        for (var i = 1; i <= 5; i++)
            await repository.CreateAsync(new Product { Name = $"Pan {i}", CategoryId = kitchen });
        await repository.CreateAsync(new Product { Name = "Kettle", Description = "Steel PAN-compatible", CategoryId = DbObjectId.NewId() });
        await repository.CreateAsync(new Product { Name = "Chair" });

        // Pages here start at 1: page 2 of size 2 skips Pan 1 and Pan 2 and returns Pan 3 and Pan
        // 4 in creation order.
        Assert.Equal(new[] { "Pan 3", "Pan 4" }, (await repository.ListAsync(2, 2)).Select(p => p.Name));
        Assert.Equal(7, await repository.CountAsync());
        // The search ignores case and also matches descriptions, so the five pans plus the Kettle
        // make 6; the count agrees.
        Assert.Equal(6, (await repository.ListAsync(1, 20, "pan")).Count);
        Assert.Equal(6, await repository.CountAsync("pan"));
        // In kitchen, 5 match "pan"; page 3 of size 2 skips 4 and leaves Pan 5.
        Assert.Equal(new[] { "Pan 5" }, (await repository.ListAsync(3, 2, "pan", kitchen.ToString())).Select(p => p.Name));
        Assert.Equal(5, await repository.CountAsync("pan", kitchen.ToString()));
        // A malformed category id gives an empty list and zero count, unlike the brand
        // repository's manufacturer lookup, which throws.
        Assert.Empty(await repository.ListAsync(categoryId: "not-an-id"));
        Assert.Equal(0, await repository.CountAsync(categoryId: "not-an-id"));
    }
}

public class ProductPerformanceRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _channel = DbObjectId.NewId();
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _kitchen = DbObjectId.NewId();

    // Four products, in order of id: the first three the merchant's, the third inactive.
    private async Task<List<Product>> SeedAsync()
    {
        // Seeded as P0..P3: merchant's are 0–2; 2 is inactive; 0 and 2 are in kitchen; prices are
        // 10, 20, 30 and 40; creation dates run from Jan 1 to Jan 4.
        var products = new List<Product>();
        for (var i = 0; i < 4; i++)
        {
            var product = new Product
            {
                Id = DbObjectId.NewId(), Name = $"P{i}", OwnerMerchantId = i < 3 ? _merchant.ToString() : DbObjectId.NewId().ToString(),
                Status = i == 2 ? RecordStatus.Inactive : RecordStatus.Active, CategoryId = i % 2 == 0 ? _kitchen : null,
                StockUnitPrice = 10m * (i + 1), CreatedOnUtc = new DateTime(2024, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc)
            };
            await Db.Products.InsertAsync(product);
            var channels = new Dictionary<string, SalesPerformance>();
            // Only odd products (1 and 3) get a performance entry for the channel, keyed by the
            // channel id as a string.
            if (i % 2 == 1) channels[(string)_channel] = new SalesPerformance { SalesCount = i };
            // SalesCount equals the index, so sales order matches id order.
            await Db.ProductPerformances.InsertAsync(new ProductPerformance { ProductId = product.Id, SalesCount = i, SalesChannelPerformances = channels });
            products.Add(product);
        }
        return products;
    }

    private async Task<List<int>> IndexesAsync(List<Product> products, ProductQuery query)
        => (await new ProductPerformanceRepository(Db, Config).GetProductPerformancesAsync(query))
            .Select(pp => products.FindIndex(p => p.Id == pp.ProductId)).ToList();

    [Fact]
    public async Task Lists_performances_newest_product_first_by_default()
    {
        var products = await SeedAsync();
        var query = new ProductQuery();

        // No status filter applies by default, so inactive P2 is included; highest sales first
        // gives 3, 2, 1, 0.
        Assert.Equal(new[] { 3, 2, 1, 0 }, await IndexesAsync(products, query));
        // The repository writes its default sort back into the query it was given.
        Assert.Equal("SalesCount desc, ProductId desc", query.Sort);
        Assert.Equal(new[] { 0, 1, 2, 3 }, await IndexesAsync(products, new ProductQuery { Sort = "ProductId asc" }));
    }

    [Fact]
    public async Task Plain_filters_take_the_channel_and_the_page_and_count_every_match()
    {
        var products = await SeedAsync();
        var repository = new ProductPerformanceRepository(Db, Config);

        // Only P1 and P3 have the channel entry.
        Assert.Equal(new[] { 3, 1 }, await IndexesAsync(products, new ProductQuery { SalesChannelId = _channel }));
        // Pages here start at 0: with the default sort, page 0 holds 3, 2, 1 and page 1 holds only
        // P0.
        var page = await repository.GetProductPerformancesAsync(new ProductQuery { PageIndex = 1, PageSize = 3, ExpectTotalCount = true });
        Assert.Equal(products[0].Id, Assert.Single(page).ProductId);
        // With ExpectTotalCount, the total counts every match, not just the page.
        Assert.Equal(4, page.TotalRecordsCount);
        Assert.Empty(await IndexesAsync(products, new SiteProductQuery { WebsiteId = DbObjectId.NewId() }));
    }

    [Fact]
    public async Task Product_filters_join_the_products()
    {
        var products = await SeedAsync();

        Assert.Equal(new[] { 2, 1, 0 }, await IndexesAsync(products, new ProductQuery { OwnerMerchantId = _merchant }));
        // Restricting to Active drops P2 from the merchant's three.
        Assert.Equal(new[] { 1, 0 }, await IndexesAsync(products, new ProductQuery { OwnerMerchantId = _merchant, Statuses = [RecordStatus.Active] }));
        Assert.Equal(new[] { 2, 0 }, await IndexesAsync(products, new ProductQuery { CategoryIds = [_kitchen] }));
        Assert.Equal(new[] { 3, 1 }, await IndexesAsync(products, new ProductQuery { ProductIds = [products[1].Id, products[3].Id] }));
        // The only merchant product with the channel is P1, created Jan 2; the From bound is
        // inclusive.
        Assert.Equal(new[] { 1 }, await IndexesAsync(products, new ProductQuery
        {
            OwnerMerchantId = _merchant, SalesChannelId = _channel,
            CreatedOnUtcFrom = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), CreatedOnUtcTo = new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc)
        }));
        // P1 at 20 and P2 at 30 fall in range, so the To bound is inclusive; P0 at 10 does not.
        Assert.Equal(new[] { 2, 1 }, await IndexesAsync(products, new ProductQuery { OwnerMerchantId = _merchant, StockUnitPriceFrom = 15m, StockUnitPriceTo = 30m }));
    }

    [Fact]
    public async Task Category_performances_follow_the_query_sort()
    {
        // Category performances are inserted directly, in unsorted order, with totals 10, 30 and
        // 20.
        foreach (var total in new[] { 10m, 30m, 20m })
            await Db.GetQuery<ProductCategoryPerformance>().InsertAsync(new ProductCategoryPerformance { Id = DbObjectId.NewId(), Category = new() { Id = DbObjectId.NewId() }, SalesTotal = total });

        var categories = await Db.ProductPerformances.CreateProductPerformanceQuery(Db)
            .ExecuteCategoryAsync(new ProductQuery { Sort = "TotalRevenue DESC" }, Db.GetQuery<ProductCategoryPerformance>());

        // The sort name TotalRevenue descending orders these by SalesTotal.
        Assert.Equal(new[] { 30m, 20m, 10m }, categories.Select(c => c.SalesTotal));
    }

    [Fact]
    public async Task Joined_queries_sort_by_product_fields_and_page()
    {
        var products = await SeedAsync();
        // Listing both statuses keeps all four products while still putting a product filter on
        // the query.
        var statuses = new[] { RecordStatus.Active, RecordStatus.Inactive };

        // Prices 40, 30, 20 and 10 give 3, 2, 1, 0.
        Assert.Equal(new[] { 3, 2, 1, 0 }, await IndexesAsync(products, new ProductQuery { Statuses = statuses, Sort = "StockUnitPrice DESC" }));
        // A sort with no direction ascends, so creation dates give 0, 1, 2, 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, await IndexesAsync(products, new ProductQuery { Statuses = statuses, Sort = "CreatedOnUtc" }));
        // Zero-based page 1 of size 2 in id order skips P0 and P1.
        Assert.Equal(new[] { 2, 3 }, await IndexesAsync(products, new ProductQuery { Statuses = statuses, Sort = "ProductId asc", PageIndex = 1, PageSize = 2 }));
    }
}
