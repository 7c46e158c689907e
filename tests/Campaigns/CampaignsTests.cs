/*
 * Tests the campaign, A/B test and promotion repositories against the test database. The A/B test
 * and promotion checks pass a merchant id with each lookup and assert that another merchant's id
 * finds and deletes nothing. The campaign checks cover case-insensitive search and string filters,
 * paging, and malformed string ids. The promotion checks cover which promotions count as running,
 * the order by priority, recorded uses against the cap, the analytics sums and per-merchant code
 * uniqueness.
 */
using TorroZo.Biz.Campaigns;
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Data.Platform.Biz.Campaigns;

namespace TorroZo.Data.Platform.Tests.Campaigns;

public class ABTestRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_a_merchants_test_of_a_campaign()
    {
        var repository = new ABTestRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var campaign = DbObjectId.NewId();
        var test = await repository.CreateAsync(new ABTest { OwnerMerchantId = merchant, CampaignId = campaign }, DbObjectId.NewId());

        // Status was never set, yet the stored test reads back as Active, so creation assigns it.
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(test.Id, merchant))!.Status);
        Assert.Equal(test.Id, (await repository.GetByCampaignIdAsync(campaign, merchant))!.Id);
        // A different merchant id hides the test, and the delete on the next line fails, even
        // though the id exists.
        Assert.Null(await repository.GetByIdAsync(test.Id, DbObjectId.NewId()));
        Assert.False(await repository.DeleteAsync(test.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(test.Id, merchant));
        // After the delete, the lookup by campaign also returns null, not just the lookup by id.
        Assert.Null(await repository.GetByCampaignIdAsync(campaign, merchant));
    }
}

public class CampaignRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_and_lists_campaigns_by_name_type_and_status()
    {
        ICampaignRepository repository = new CampaignRepository(Db, Config);
        var spring = await repository.CreateAsync(new Campaign { Name = "Spring Sale", Type = CampaignType.Email, Status = CampaignStatus.Active });
        await repository.CreateAsync(new Campaign { Name = "Summer sale", Type = CampaignType.Sms, Status = CampaignStatus.Active });
        await repository.CreateAsync(new Campaign { Name = "Winter", Type = CampaignType.Email, Status = CampaignStatus.Draft });

        Assert.Equal("Spring Sale", (await repository.GetByIdAsync(spring.Id.ToString()))!.Name);
        // "SALE" matches both "Spring Sale" and "Summer sale", so the search is a substring match
        // that ignores case.
        Assert.Equal(2, (await repository.ListAsync(search: "SALE")).Count);
        // The type and status filters take lowercase strings and still match the Email and Draft
        // enum values.
        Assert.Equal("Winter", Assert.Single(await repository.ListAsync(type: "email", status: "draft")).Name);
        // Two campaigns are active. With a page size of 1, page 2 holds the second of them in list
        // order, "Summer sale".
        Assert.Equal("Summer sale", Assert.Single(await repository.ListAsync(page: 2, pageSize: 1, status: "ACTIVE")).Name);

        spring.Status = CampaignStatus.Completed;
        Assert.True(await repository.UpdateAsync(spring));
        Assert.Equal(CampaignStatus.Completed, (await repository.GetByIdAsync(spring.Id.ToString()))!.Status);
        Assert.True(await repository.DeleteAsync(spring.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(spring.Id.ToString()));
    }

    [Fact]
    public async Task A_malformed_id_is_logged_and_finds_or_deletes_nothing()
    {
        var repository = new CampaignRepository(Db, Config);
        await repository.CreateAsync(new Campaign { Name = "Kept" });

        // A string that is not an id yields null instead of throwing, and the delete below returns
        // false.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.False(await repository.DeleteAsync("not-an-id"));
        // The failed delete left the one stored campaign in place.
        Assert.Single(await repository.ListAsync());
    }
}

public class PromotionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test works under its own merchant.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// The helper opens each promotion one day ago and ends it endsInDays from now. By default a
    /// promotion is active and, with maxUses null, has no cap.
    /// </summary>
    private Task<Promotion> Create(PromotionRepository repository, string code, int priority = 0, int? maxUses = null,
        int currentUses = 0, bool active = true, int endsInDays = 5, string? category = null)
        => repository.CreatePromotionAsync(new Promotion
        {
            OwnerMerchantId = _merchant, Code = code, Title = code, Priority = priority, MaxUses = maxUses,
            CurrentUses = currentUses, IsActive = active, Category = category,
            StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(endsInDays)
        });

    [Fact]
    public async Task Lists_the_running_promotions_with_uses_left_by_priority()
    {
        var repository = new PromotionRepository(Db, Config);
        var low = await Create(repository, "low", priority: 1, maxUses: 5, currentUses: 4);
        var high = await Create(repository, "high", priority: 9);
        await Create(repository, "spent", priority: 5, maxUses: 3, currentUses: 3);
        await Create(repository, "ended", endsInDays: -1);
        await Create(repository, "off", active: false, category: "x");

        // Only "high" (priority 9) and "low" (priority 1, 4 of 5 uses) are running. "spent" has
        // reached its 3-use cap, "ended" has passed its end date, and "off" is inactive. The
        // higher priority comes first.
        Assert.Equal(new[] { high.Id, low.Id }, (await repository.GetActivePromotionsAsync(_merchant)).Select(p => p.Id));
        // Looking up "High" returns the code "HIGH". Codes are stored in upper case and matched
        // without regard to case.
        Assert.Equal("HIGH", (await repository.GetPromotionByCodeAsync("High", _merchant))!.Code);
        // Four promotions are active. In priority order they are high 9, spent 5, low 1 and ended
        // 0, so page 2 of size 2 holds LOW then ENDED.
        var (page, total) = await repository.GetPromotionsByMerchantAsync(_merchant, isActive: true, page: 2, limit: 2);
        Assert.Equal(4, total);
        Assert.Equal(new[] { "LOW", "ENDED" }, page.Select(p => p.Code));
        // Without an isActive filter the category filter alone finds the inactive "off" promotion.
        Assert.Equal("OFF", Assert.Single((await repository.GetPromotionsByMerchantAsync(_merchant, category: "x")).Promotions).Code);
        Assert.True(await repository.DeletePromotionAsync(high.Id, _merchant));
        Assert.Null(await repository.GetPromotionByIdAsync(high.Id, _merchant));
    }

    [Fact]
    public async Task Recording_a_use_counts_it_on_the_promotion_and_for_the_customer()
    {
        var repository = new PromotionRepository(Db, Config);
        var promotion = await Create(repository, "save10", maxUses: 2);
        var customer = DbObjectId.NewId();

        // Three uses are recorded, two of them by the same customer, against a cap of 2.
        await repository.RecordUsageAsync(new PromotionUsage { PromotionId = promotion.Id, CustomerId = customer, DiscountAmount = 10m, OrderTotal = 100m });
        await repository.RecordUsageAsync(new PromotionUsage { PromotionId = promotion.Id, CustomerId = customer, DiscountAmount = 5m, OrderTotal = 60m });
        await repository.RecordUsageAsync(new PromotionUsage { PromotionId = promotion.Id, CustomerId = DbObjectId.NewId(), DiscountAmount = 0.5m, OrderTotal = 40m });

        // Recording a third use still counts it even though the cap is 2.
        Assert.Equal(3, (await repository.GetPromotionByIdAsync(promotion.Id, _merchant))!.CurrentUses);
        Assert.Equal(2, await repository.GetCustomerUsageCountAsync(promotion.Id, customer));
        Assert.True(await repository.HasCustomerUsedPromotionAsync(promotion.Id, customer));
        Assert.False(await repository.HasCustomerUsedPromotionAsync(promotion.Id, DbObjectId.NewId()));
        // At 3 uses against a cap of 2, the promotion no longer runs.
        Assert.Empty(await repository.GetActivePromotionsAsync(_merchant));

        var analytics = await repository.GetPromotionAnalyticsAsync(promotion.Id, _merchant);
        // The discounts sum to 10 + 5 + 0.5 = 15.5 and the order totals to 100 + 60 + 40 = 200.
        // There are 2 distinct customers.
        Assert.Equal((3, 2, 15.5m, 200m), (analytics.TotalUses, analytics.UniqueCustomers, analytics.TotalDiscountGiven, analytics.TotalOrderValue));
        // The average is the order total over the use count, 200 / 3.
        Assert.Equal(200m / 3, analytics.AverageOrderValue);
        // Asking for analytics under another merchant throws instead of returning empty figures.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetPromotionAnalyticsAsync(promotion.Id, DbObjectId.NewId()));
    }

    [Fact]
    public async Task Increment_usage_reports_whether_a_promotion_was_counted()
    {
        var repository = new PromotionRepository(Db, Config);
        var promotion = await Create(repository, "once");

        Assert.True(await repository.IncrementUsageAsync(promotion.Id));
        Assert.True(await repository.IncrementUsageAsync(promotion.Id));
        // An unknown id reports false. The two real increments raise CurrentUses from 0 to 2.
        Assert.False(await repository.IncrementUsageAsync(DbObjectId.NewId()));
        Assert.Equal(2, (await repository.GetPromotionByIdAsync(promotion.Id, _merchant))!.CurrentUses);
    }

    [Fact]
    public async Task Codes_are_unique_per_merchant_ignoring_case()
    {
        var repository = new PromotionRepository(Db, Config);
        var promotion = await Create(repository, "Welcome");

        Assert.False(await repository.IsCodeUniqueAsync("welcome", _merchant));
        // Passing the promotion's own id excludes it, so an edit that keeps its code still counts
        // as unique.
        Assert.True(await repository.IsCodeUniqueAsync("WELCOME", _merchant, promotion.Id));
        Assert.True(await repository.IsCodeUniqueAsync("WELCOME", DbObjectId.NewId()));

        promotion.Code = "renamed";
        await repository.UpdatePromotionAsync(promotion);
        Assert.False(await repository.IsCodeUniqueAsync("Renamed", _merchant));
        // After the rename the new code is taken in any case, and the old code is free again.
        Assert.True(await repository.IsCodeUniqueAsync("welcome", _merchant));
    }
}
