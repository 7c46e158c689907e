/*
 * Tests the website-side repositories: sites, their routes, content pages, navigation categories,
 * banners, cart lines and themes. Most tests create records through the repository under test and
 * read them back. The route and theme tests insert rows straight into the Db tables first. Where
 * tested, a second delete reports false and a deleted record drops out of later reads. Queries are
 * scoped by the owning merchant, site or user. Several assertions rest on sort order, so the order
 * of creation and the pauses between writes matter.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Directory;
using TorroZo.Data.Platform.Websites;

namespace TorroZo.Data.Platform.Tests.Websites;

public class SiteRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Finds_live_sites_by_domain_and_merchant_until_deleted()
    {
        var repository = new SiteRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var site = await repository.CreateAsync(new Website
        {
            OwnerMerchantId = merchant, DefaultDomain = new WebsiteDomain { RootDomainName = "shop.example" }
        });
        // A second site of the same merchant, with no domain, shows up only in the merchant
        // listing.
        await repository.CreateAsync(new Website { OwnerMerchantId = merchant });

        // The domain lookup ignores surrounding spaces and letter case, so " Shop.EXAMPLE " finds
        // the site stored as "shop.example".
        Assert.Equal(site.Id, (await repository.GetSiteByFqdnAsync(" Shop.EXAMPLE "))!.Id);
        // An empty domain throws ArgumentNullException instead of returning null.
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.GetSiteByFqdnAsync(""));
        Assert.Equal(2, (await repository.GetByMerchantIdAsync(merchant)).Count);
        Assert.True(await repository.DeleteAsync(site.Id));
        Assert.False(await repository.DeleteAsync(site.Id));
        Assert.Null(await repository.GetSiteByFqdnAsync("shop.example"));
        // The deleted site is gone from the merchant listing as well, leaving only the site
        // without a domain.
        Assert.Single(await repository.GetByMerchantIdAsync(merchant));
    }
}

public class SiteRouteRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Finds_a_route_by_site_and_url_and_pages_through_a_sites_routes()
    {
        var site = DbObjectId.NewId();
        var ids = new List<DbObjectId>();
        foreach (var url in new[] { "/", "/about", "/shop", "/blog" })
        {
            // The ids are set here and collected so the assertions can check how the repository
            // orders them.
            var permalink = new Permalink { Id = DbObjectId.NewId(), WebsiteId = site, UrlExpression = url };
            await Db.Permalinks.InsertAsync(permalink);
            ids.Add(permalink.Id);
        }
        // The same url on another website means the lookup below must match on both the website
        // and the url.
        await Db.Permalinks.InsertAsync(new Permalink { WebsiteId = DbObjectId.NewId(), UrlExpression = "/shop" });
        var repository = new SiteRouteRepository(Db, Config);

        Assert.Equal(ids[2], (await repository.GetSiteRouteAsync(new PermalinkQuery { WebsiteId = site, UrlExpression = "/shop" }))!.Id);
        // An empty query finds no route.
        Assert.Null(await repository.GetSiteRouteAsync(new PermalinkQuery()));
        // The ids rise in creation order, as the ascending query below shows, and the default
        // listing runs newest first: the first page of three is /blog, /shop, /about.
        var newest = await repository.GetSiteRoutesAsync(new PermalinkQuery { WebsiteId = site, PageSize = 3 });
        // PageIndex counts from 0: in ascending id order, page 1 of size 3 skips /, /about and
        // /shop and leaves only /blog.
        var oldest = await repository.GetSiteRoutesAsync(new PermalinkQuery { WebsiteId = site, Sort = "id asc", PageIndex = 1, PageSize = 3 });
        Assert.Equal(new[] { ids[3], ids[2], ids[1] }, newest.Select(p => p.Id));
        Assert.Equal(ids[3], Assert.Single(oldest).Id);
    }
}

public class SiteContentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_a_sites_content_and_hides_it_once_deleted()
    {
        var repository = new SiteContentRepository(Db, Config);
        var site = DbObjectId.NewId();
        var page = await repository.CreateAsync(new SiteContent { SiteId = site, Title = "About" });
        await repository.CreateAsync(new SiteContent { SiteId = site, Title = "Terms" });
        page.Title = "About us";
        // The pause keeps the update's timestamp apart from the creation times by more than a
        // stored date's millisecond.
        await Task.Delay(5);
        await repository.UpdateAsync(page);

        // The read returns the new title, so UpdateAsync persisted the change.
        Assert.Equal("About us", (await repository.GetSiteContentByIdAsync(page.Id)).Title);
        Assert.Equal(new[] { "About us", "Terms" }, (await repository.GetBySiteIdAsync(site)).Select(c => c.Title));
        Assert.True(await repository.DeleteAsync(page.Id));
        Assert.False(await repository.DeleteAsync(page.Id));
        // An empty id throws InvalidOperationException instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetSiteContentByIdAsync(DbObjectId.Empty));
        // The deleted page no longer appears among the site's content.
        Assert.Equal("Terms", Assert.Single(await repository.GetBySiteIdAsync(site)).Title);
    }
}

public class SiteNavigationItemRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_a_merchants_navigation_categories_in_order()
    {
        var merchant = DbObjectId.NewId();
        var categories = new CategoryRepository<SiteNavigationData>(Db, Config);
        // Sort orders are given out of creation order, so the assertion below shows the listing
        // sorts by SortOrder.
        foreach (var (title, order) in new[] { ("Shop", 2), ("Home", 1), ("Blog", 3) })
            await categories.CreateAsync(new Category<SiteNavigationData>
            {
                OwnerMerchantId = merchant, Purpose = "menu", SortOrder = order, CategoryData = new SiteNavigationData { Title = title }
            });
        // A footer entry, another merchant's menu entry and a category with other data follow, and
        // each must be excluded by a different filter.
        await categories.CreateAsync(new Category<SiteNavigationData> { OwnerMerchantId = merchant, Purpose = "footer" });
        await categories.CreateAsync(new Category<SiteNavigationData> { OwnerMerchantId = DbObjectId.NewId(), Purpose = "menu" });
        await new CategoryRepository<ShopCategory>(Db, Config).CreateAsync(new Category<ShopCategory>
        {
            OwnerMerchantId = merchant, CategoryData = new ShopCategory { Name = "Shoes" }
        });
        var repository = new SiteNavigationItemRepository(Db, Config);

        var menu = await repository.GetSiteNavigationItemsAsync(new CategoryQuery { OwnerMerchantId = merchant, Purpose = "menu" });

        // Only this merchant's menu items come back, ordered by SortOrder: Home (1), Shop (2),
        // Blog (3).
        Assert.Equal(new[] { "Home", "Shop", "Blog" }, menu.Select(c => c.CategoryData!.Title));
        // Without a purpose, the three menu items and the footer come back. The same merchant's
        // ShopCategory entry is left out.
        Assert.Equal(4, (await repository.GetSiteNavigationItemsAsync(new CategoryQuery { OwnerMerchantId = merchant })).Count);
    }

    /// <summary>
    /// A second CategoryData type, used to show that navigation queries skip categories holding
    /// other data.
    /// </summary>
    private class ShopCategory : CategoryData
    {
        public string? Name { get; set; }
    }
}

public class BannerRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Shows_active_banners_in_their_window_and_counts_views_and_clicks()
    {
        var repository = new BannerRepository(Db, Config);
        var now = DateTime.UtcNow;
        // With no dates set, this banner still counts as active, and SortOrder 2 places it after
        // the first banner.
        var second = await repository.CreateBannerAsync(new Banner { OwnerMerchantId = _merchant, Title = "B", IsActive = true, SortOrder = 2 });
        var first = await repository.CreateBannerAsync(new Banner
        {
            OwnerMerchantId = _merchant, Title = "A", IsActive = true, SortOrder = 1, StartDate = now.AddDays(-1), EndDate = now.AddDays(1)
        });
        // Expired, not yet started, placed on "cart", and inactive: all four stay out of the
        // active list, although the first three are active.
        await repository.CreateBannerAsync(new Banner { OwnerMerchantId = _merchant, IsActive = true, EndDate = now.AddDays(-1) });
        await repository.CreateBannerAsync(new Banner { OwnerMerchantId = _merchant, IsActive = true, StartDate = now.AddDays(1) });
        await repository.CreateBannerAsync(new Banner { OwnerMerchantId = _merchant, IsActive = true, Placement = "cart" });
        await repository.CreateBannerAsync(new Banner { OwnerMerchantId = _merchant });

        // Only the two banners in their window are returned, ordered by SortOrder: first (1)
        // before second (2).
        Assert.Equal(new[] { first.Id, second.Id }, (await repository.GetActiveBannersAsync(_merchant)).Select(b => b.Id));
        for (var i = 0; i < 4; i++) await repository.TrackImpressionAsync(first.Id);
        Assert.True(await repository.TrackClickAsync(first.Id));

        var analytics = (await repository.GetBannerAnalyticsAsync(first.Id, _merchant))!;
        // Four impressions and one click give a click-through rate of 1 / 4 × 100 = 25.
        Assert.Equal((4, 1, 25m), (analytics.ImpressionCount, analytics.ClickCount, analytics.ClickThroughRate));
        // With no impressions the rate is 0 rather than a division by zero.
        Assert.Equal(0m, (await repository.GetBannerAnalyticsAsync(second.Id, _merchant))!.ClickThroughRate);
        // Analytics are returned only to the owning merchant.
        Assert.Null(await repository.GetBannerAnalyticsAsync(first.Id, DbObjectId.NewId()));

        var (page, total) = await repository.GetBannersByMerchantAsync(_merchant, isActive: true, page: 2, limit: 4);
        // Five banners are active, every one but the last created. With four per page, page 2
        // holds the fifth, so pages count from 1.
        Assert.Equal((5, 1), (total, page.Count));
        // A different merchant cannot change the sort order.
        Assert.False(await repository.UpdateSortOrderAsync(first.Id, DbObjectId.NewId(), 9));
        Assert.True(await repository.ToggleActiveStatusAsync(first.Id, _merchant, false));
        // Once switched off, first drops out and second alone remains.
        Assert.Equal(new[] { second.Id }, (await repository.GetActiveBannersAsync(_merchant)).Select(b => b.Id));
        Assert.True(await repository.DeleteBannerAsync(second.Id, _merchant));
    }
}

public class CartItemRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _user = DbObjectId.NewId();
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Builds a shopping-cart line of quantity one for the test's user and merchant. The optional
    /// variant and type let tests make lines that differ only in those.
    /// </summary>
    private CartItem Item(DbObjectId product, DbObjectId? variant = null, CartType type = CartType.Shopping)
        => new() { UserId = _user, MerchantId = _merchant, ProductId = product, ProductVariantId = variant, CartType = type, Quantity = 1 };

    [Fact]
    public async Task Keeps_each_users_cart_and_wish_list_apart_and_clears_one()
    {
        var repository = new CartItemRepository(Db, Config);
        var product = DbObjectId.NewId();
        var first = await repository.CreateAsync(Item(product));
        await Task.Delay(5); // newest first: apart by more than a stored date's millisecond
        var second = await repository.CreateAsync(Item(DbObjectId.NewId()));
        await repository.CreateAsync(Item(product, type: CartType.Wishlist));
        // Another user's line for the same product and merchant; none of _user's queries should
        // return it.
        await repository.CreateAsync(new CartItem { UserId = DbObjectId.NewId(), MerchantId = _merchant, ProductId = product });

        // Without a type the listing shows the shopping cart only, newest first, so the wish-list
        // line and the other user's line are absent.
        Assert.Equal(new[] { second.Id, first.Id }, (await repository.GetByUserIdAsync(_user, _merchant)).Select(c => c.Id));
        Assert.Equal(2, await repository.GetCartItemCountAsync(_user, _merchant));
        // Counts are kept per cart type: two shopping lines and one wish-list line.
        Assert.Equal(1, await repository.GetCartItemCountAsync(_user, _merchant, CartType.Wishlist));

        first.Quantity = 3;
        await repository.UpdateAsync(first);
        Assert.Equal(3, (await repository.GetByIdAsync(first.Id, _merchant))!.Quantity);
        Assert.True(await repository.DeleteAsync(second.Id, _merchant));

        // ClearCartAsync removes the remaining shopping line and returns true. The second call
        // finds nothing to remove and returns false.
        Assert.True(await repository.ClearCartAsync(_user, _merchant));
        Assert.False(await repository.ClearCartAsync(_user, _merchant));
        Assert.Equal(0, await repository.GetCartItemCountAsync(_user, _merchant));
        // Clearing the shopping cart leaves the wish list untouched.
        Assert.Single(await repository.GetByUserIdAsync(_user, _merchant, CartType.Wishlist));
    }

    [Fact]
    public async Task Finds_an_existing_line_by_product_and_variant()
    {
        var repository = new CartItemRepository(Db, Config);
        var product = DbObjectId.NewId();
        var variant = DbObjectId.NewId();
        var plain = await repository.CreateAsync(Item(product));
        var withVariant = await repository.CreateAsync(Item(product, variant));

        // A null variant matches only the line without a variant, not the variant line of the same
        // product.
        Assert.Equal(plain.Id, (await repository.FindExistingItemAsync(_user, _merchant, product, null))!.Id);
        Assert.Equal(withVariant.Id, (await repository.FindExistingItemAsync(_user, _merchant, product, variant))!.Id);
        // Both lines sit in the shopping cart, so the same product and variant in the wish list
        // finds nothing.
        Assert.Null(await repository.FindExistingItemAsync(_user, _merchant, product, variant, CartType.Wishlist));
    }
}

public class WebsiteThemeRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Hands_out_published_themes_only()
    {
        // Themes are inserted straight into the table with preset ids, without the repository's
        // create path.
        var published = new WebsiteTheme { Id = DbObjectId.NewId(), Name = "Clean", Status = WebsiteThemeStatus.Published };
        var draft = new WebsiteTheme { Id = DbObjectId.NewId(), Name = "Next", Status = WebsiteThemeStatus.Draft };
        await Db.SiteThemes.InsertAsync(published);
        await Db.SiteThemes.InsertAsync(draft);
        var repository = new WebsiteThemeRepository(Db, Config);

        Assert.Equal("Clean", (await repository.GetThemeAsync(published.Id))!.Name);
        // A draft theme is not handed out, even when asked for by its id.
        Assert.Null(await repository.GetThemeAsync(draft.Id));
        // An empty id throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetThemeAsync(DbObjectId.Empty));
    }
}
