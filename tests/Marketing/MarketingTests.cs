/*
 * Integration tests run six marketing repositories against the test database that DbTest supplies.
 * Each test creates its own rows and asserts what the queries return. Most records are scoped by
 * an owner merchant id, and several tests check that a read, count or update under a different
 * merchant id finds or changes nothing. Local helpers set creation or refresh times relative to
 * the current clock, so ordering, paging and staleness can be checked against known values. The
 * assertions also fix two rules: tag filters match any one of the listed tags, and reported totals
 * count matches across all pages rather than the page size.
 */
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Tests.Marketing;

public class CampaignAnalyticsRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// The two periods are back to back: March runs from 1 Mar to 1 Apr and April from 1 Apr to 1
    /// May, so the range queries at the end show which boundary rule applies.
    /// </summary>
    [Fact]
    public async Task Stores_a_campaigns_figures_and_finds_periods_inside_a_range()
    {
        var repository = new CampaignAnalyticsRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var start = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var march = await repository.UpsertAsync(new CampaignAnalytics
        {
            OwnerMerchantId = merchant, CampaignId = DbObjectId.NewId(), PeriodStartUtc = start, PeriodEndUtc = start.AddMonths(1)
        });
        var april = await repository.UpsertAsync(new CampaignAnalytics
        {
            OwnerMerchantId = merchant, CampaignId = DbObjectId.NewId(), PeriodStartUtc = start.AddMonths(1), PeriodEndUtc = start.AddMonths(2)
        });

        Assert.Equal(april.Id, (await repository.GetByCampaignIdAsync(april.CampaignId, merchant))!.Id);
        Assert.Equal(2, (await repository.GetByCampaignIdsAsync(new() { march.CampaignId, april.CampaignId }, merchant)).Count);
        // An empty id list is a valid call and yields nothing rather than the merchant's two
        // campaigns.
        Assert.Empty(await repository.GetByCampaignIdsAsync(new(), merchant));
        Assert.Equal(2, (await repository.GetByMerchantAsync(merchant)).Count);
        // The range 1 Mar to 15 Apr holds all of March but only half of April; April overlaps the
        // range yet is left out, so a period must lie wholly inside the range to be returned.
        Assert.Equal(march.Id, Assert.Single(await repository.GetByMerchantAsync(merchant, start, start.AddDays(45))).Id);
        // With only a start of 16 Mar, March (starting 1 Mar) is dropped and April is kept, so a
        // period that begins before the given start is excluded.
        Assert.Equal(april.Id, Assert.Single(await repository.GetByMerchantAsync(merchant, start.AddDays(15))).Id);
    }
}

public class CustomerSegmentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit creates a fresh class instance for every test, so each test in this class runs under
    /// its own merchant id.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Stores_segments_and_searches_them_by_flags_and_tags()
    {
        var repository = new CustomerSegmentRepository(Db, Config);
        var user = DbObjectId.NewId();
        // Of the three segments, VIP and New are active, only New is dynamic, and Old keeps its
        // default flags; VIP is kept so the count update and delete at the end can use it.
        var vip = (await repository.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "VIP", IsActive = true, Tags = new() { "gold" } }, user))!;
        await repository.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "New", IsActive = true, IsDynamic = true, Tags = new() { "fresh" } }, user);
        await repository.CreateAsync(new CustomerSegment { OwnerMerchantId = _merchant, Name = "Old" }, user);

        // The user id passed to CreateAsync is recorded as the segment's CreatedBy.
        Assert.Equal(user, (await repository.GetByNameAsync("VIP", _merchant))!.CreatedBy);
        var first = await repository.SearchAsync(_merchant, isActive: true, pageNumber: 1, pageSize: 1);
        var second = await repository.SearchAsync(_merchant, isActive: true, pageNumber: 2, pageSize: 1);
        // Both one-row pages report a total of 2, the count of all active segments, not the size
        // of the page.
        Assert.Equal((2, 2), (first.TotalRecordsCount, second.TotalRecordsCount));
        // Page order is not asserted; the names are sorted, so only the split of the two active
        // segments across the two pages is checked.
        Assert.Equal(new[] { "New", "VIP" }, first.Concat(second).Select(s => s.Name).OrderBy(n => n));
        Assert.Equal("New", Assert.Single(await repository.SearchAsync(_merchant, isDynamic: true)).Name);
        // VIP holds gold and New holds fresh, so each matches one of the listed tags, giving 2.
        Assert.Equal(2, (await repository.SearchAsync(_merchant, tags: new() { "gold", "fresh" })).Count);

        // UpdateCustomerCountAsync returns the updated segment and also stamps LastRefreshedOnUtc,
        // as the next line checks; under another merchant's id it finds nothing and returns null.
        Assert.Equal(42, (await repository.UpdateCustomerCountAsync(vip.Id, _merchant, 42))!.CustomerCount);
        Assert.NotNull((await repository.GetByIdAsync(vip.Id, _merchant))!.LastRefreshedOnUtc);
        Assert.Null(await repository.UpdateCustomerCountAsync(vip.Id, DbObjectId.NewId(), 1));
        Assert.True(await repository.DeleteAsync(vip.Id, _merchant));
    }

    [Fact]
    public async Task Dynamic_segments_need_a_refresh_once_their_interval_has_passed()
    {
        var repository = new CustomerSegmentRepository(Db, Config);
        // Each segment gets a new creator id; hoursAgo sets LastRefreshedOnUtc that many hours
        // before now, and null leaves the segment never refreshed.
        async Task Segment(string name, SegmentRefreshFrequency frequency, double? hoursAgo, bool dynamic = true, bool active = true)
            => await repository.CreateAsync(new CustomerSegment
            {
                OwnerMerchantId = _merchant, Name = name, IsDynamic = dynamic, IsActive = active, RefreshFrequency = frequency,
                LastRefreshedOnUtc = hoursAgo.HasValue ? DateTime.UtcNow.AddHours(-hoursAgo.Value) : null
            }, DbObjectId.NewId());
        // For the Daily query, never and stale (25 hours) are due and fresh (23 hours) is not;
        // static and inactive are excluded by their flags, and hourly and weekly have other
        // frequencies.
        await Segment("never", SegmentRefreshFrequency.Daily, null);
        await Segment("stale", SegmentRefreshFrequency.Daily, 25);
        await Segment("fresh", SegmentRefreshFrequency.Daily, 23);
        await Segment("static", SegmentRefreshFrequency.Daily, null, dynamic: false);
        await Segment("inactive", SegmentRefreshFrequency.Daily, null, active: false);
        // The hourly segment was refreshed 2 hours ago, past its one-hour interval; the weekly one
        // was refreshed 144 hours (six days) ago, under a week, so the Weekly query returns
        // nothing.
        await Segment("hourly", SegmentRefreshFrequency.Hourly, 2);
        await Segment("weekly", SegmentRefreshFrequency.Weekly, 24 * 6);

        var daily = await repository.GetDynamicSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Daily);
        Assert.Equal(new[] { "never", "stale" }, daily.Select(s => s.Name).OrderBy(n => n));
        Assert.Equal("hourly", Assert.Single(await repository.GetDynamicSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Hourly)).Name);
        Assert.Empty(await repository.GetDynamicSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Weekly));
    }
}

public class EmailTemplateRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Counts Create calls; each template's CreatedOnUtc is set that many minutes after now, so
    /// creation times rise strictly in call order and newest-first results are predictable.
    /// </summary>
    private int _created;

    private Task<EmailTemplate> Create(EmailTemplateRepository repository, string name, EmailTemplateCategory category,
        EmailTemplateStatus status = EmailTemplateStatus.Active, params string[] tags)
        => repository.CreateAsync(new EmailTemplate
        {
            Id = DbObjectId.NewId(), CreatedOnUtc = DateTime.UtcNow.AddMinutes(++_created), OwnerMerchantId = _merchant,
            Name = name, Subject = "Hello " + name, Category = category, Status = status, Tags = tags.ToList()
        }, DbObjectId.NewId());

    [Fact]
    public async Task Stores_templates_and_lists_them_filtered_sorted_and_paged()
    {
        var repository = new EmailTemplateRepository(Db, Config);
        var welcome = await Create(repository, "Welcome", EmailTemplateCategory.Welcome, tags: "onboarding");
        await Create(repository, "Sale", EmailTemplateCategory.Promotional, tags: "sale");
        await Create(repository, "Draft sale", EmailTemplateCategory.Promotional, EmailTemplateStatus.Draft);
        await Create(repository, "Other", EmailTemplateCategory.Welcome);

        // Sorted by name, the four templates are Draft sale, Other, Sale, Welcome; page 2 of size
        // 3 therefore holds only Welcome, while total still counts all 4.
        var (page, total) = await repository.ListAsync(_merchant, page: 2, pageSize: 3, sortBy: "NAME_ASC");
        Assert.Equal(4, total);
        Assert.Equal("Welcome", Assert.Single(page).Name);
        // The sort key is accepted in either case ("NAME_ASC", "name_asc"), and the search term
        // matches inside a name: only Draft sale and Sale contain "ale".
        Assert.Equal(new[] { "Draft sale", "Sale" }, (await repository.ListAsync(_merchant, searchTerm: "ale", sortBy: "name_asc")).templates.Select(t => t.Name));
        // Sale carries the tag sale and Welcome carries onboarding, so both match one of the
        // listed tags.
        Assert.Equal(2, (await repository.ListAsync(_merchant, tags: new() { "sale", "onboarding" })).total);
        // Category and status combine: of the two Promotional templates, only Sale is Active.
        Assert.Equal("Sale", Assert.Single((await repository.ListAsync(_merchant, EmailTemplateCategory.Promotional, EmailTemplateStatus.Active)).templates).Name);

        welcome.Name = "Welcome!";
        // UpdateAsync takes an editor id along with the changed entity; the renamed template is
        // then read back by id.
        await repository.UpdateAsync(welcome, DbObjectId.NewId());
        Assert.Equal("Welcome!", (await repository.GetByIdAsync(welcome.Id, _merchant))!.Name);
        Assert.True(await repository.DeleteAsync(welcome.Id, _merchant));
        Assert.Null(await repository.GetByIdAsync(welcome.Id, _merchant));
    }

    [Fact]
    public async Task Templates_by_category_and_their_usage_count()
    {
        var repository = new EmailTemplateRepository(Db, Config);
        var first = await Create(repository, "First", EmailTemplateCategory.Promotional);
        var second = await Create(repository, "Second", EmailTemplateCategory.Promotional, EmailTemplateStatus.Draft);
        await Create(repository, "Welcome", EmailTemplateCategory.Welcome);

        // First gets two increments and Second gets one; the call under another merchant id leaves
        // First at 2, as asserted below.
        await repository.IncrementUsageAsync(first.Id, _merchant);
        await repository.IncrementUsageAsync(first.Id, _merchant);
        await repository.IncrementUsageAsync(second.Id, _merchant);
        await repository.IncrementUsageAsync(first.Id, DbObjectId.NewId());

        var stored = (await repository.GetByIdAsync(first.Id, _merchant))!;
        Assert.Equal(2, stored.UsageCount);
        Assert.NotNull(stored.LastUsedUtc);
        // Sorted by usage descending, First (2) comes before Second (1); pageSize 2 leaves out
        // Welcome, which has 0.
        Assert.Equal(new[] { "First", "Second" }, (await repository.ListAsync(_merchant, sortBy: "usage_desc", pageSize: 2)).templates.Select(t => t.Name));
        // The category list is newest first: the Create counter gives Second a CreatedOnUtc one
        // minute later than First's.
        Assert.Equal(new[] { second.Id, first.Id }, (await repository.GetByCategoryAsync(_merchant, EmailTemplateCategory.Promotional)).Select(t => t.Id));
        // Adding the Active status drops Second, which is a Draft.
        Assert.Equal(first.Id, Assert.Single(await repository.GetByCategoryAsync(_merchant, EmailTemplateCategory.Promotional, EmailTemplateStatus.Active)).Id);
    }
}

public class LeadScoringRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Keeps_one_score_for_each_lead()
    {
        var repository = new LeadScoringRepository(Db, Config);
        var lead = DbObjectId.NewId();
        var score = await repository.CreateOrUpdateLeadScoreAsync(new LeadScore { OwnerMerchantId = _merchant, LeadId = lead });
        // The creation time is captured after the first upsert, so the test can show that the
        // second upsert of the same instance keeps both it and the id.
        var created = score.CreatedOnUtc;
        // Upserting the returned instance again updates the stored score rather than adding a
        // second score for the lead.
        await repository.CreateOrUpdateLeadScoreAsync(score);

        Assert.Equal(score.Id, (await repository.GetLeadScoreAsync(lead, _merchant))!.Id);
        Assert.Equal(created, score.CreatedOnUtc);
        // A lead score is found only under its owning merchant.
        Assert.Null(await repository.GetLeadScoreAsync(lead, DbObjectId.NewId()));
    }

    [Fact]
    public async Task Lists_scoring_rules_by_priority_a_page_at_a_time()
    {
        var repository = new LeadScoringRepository(Db, Config);
        // Priorities are inserted out of order and priority 4 is inactive; the Demographic rule
        // below keeps the default IsActive, which the isActive query shows to be inactive.
        foreach (var priority in new[] { 3, 1, 4, 2 })
            await repository.CreateRuleAsync(new LeadScoringRule { OwnerMerchantId = _merchant, Priority = priority, IsActive = priority != 4, Category = ScoreCategory.Behavioral });
        var other = await repository.CreateRuleAsync(new LeadScoringRule { OwnerMerchantId = _merchant, Priority = 0, Category = ScoreCategory.Demographic });

        // The Behavioral rules sorted by ascending priority are 1, 2, 3, 4; page 2 of size 2 is 3
        // and 4, and the total of 4 leaves out the Demographic rule.
        var (rules, total) = await repository.ListRulesAsync(_merchant, ScoreCategory.Behavioral, page: 2, pageSize: 2);
        Assert.Equal(4, total);
        Assert.Equal(new[] { 3, 4 }, rules.Select(r => r.Priority));
        // Without a category, the active rules are 1, 2 and 3, because rule 4 and the Demographic
        // rule 0 are inactive.
        Assert.Equal(new[] { 1, 2, 3 }, (await repository.ListRulesAsync(_merchant, isActive: true)).Rules.Select(r => r.Priority));

        other.IsActive = true;
        await repository.UpdateRuleAsync(other);
        Assert.True((await repository.GetRuleByIdAsync(other.Id, _merchant))!.IsActive);
        // Updating a rule id that was never stored does not insert it; the total stays at the five
        // rules created above.
        await repository.UpdateRuleAsync(new LeadScoringRule { Id = DbObjectId.NewId(), OwnerMerchantId = _merchant });
        Assert.Equal(5, (await repository.ListRulesAsync(_merchant)).TotalCount);
        Assert.True(await repository.DeleteRuleAsync(other.Id, _merchant));
    }

    [Fact]
    public async Task Lists_nurturing_campaigns_newest_first_a_page_at_a_time()
    {
        var repository = new LeadScoringRepository(Db, Config);
        var start = DateTime.UtcNow.AddDays(-10);
        var ids = new List<DbObjectId>();
        // Three campaigns are created a day apart, starting ten days ago; the first (ids[0]) is
        // Paused and the others are Active.
        for (var day = 0; day < 3; day++)
            ids.Add((await repository.CreateCampaignAsync(new LeadNurturingCampaign
            {
                Id = DbObjectId.NewId(), OwnerMerchantId = _merchant, CreatedOnUtc = start.AddDays(day),
                Status = day == 0 ? CampaignStatus.Paused : CampaignStatus.Active
            })).Id);

        // Campaigns are listed newest first: page 1 of size 2 holds days 2 and 1, and page 2 holds
        // day 0.
        var (campaigns, total) = await repository.ListCampaignsAsync(_merchant, page: 1, pageSize: 2);
        Assert.Equal(3, total);
        Assert.Equal(new[] { ids[2], ids[1] }, campaigns.Select(c => c.Id));
        Assert.Equal(ids[0], Assert.Single((await repository.ListCampaignsAsync(_merchant, page: 2, pageSize: 2)).Campaigns).Id);
        Assert.Equal(ids[0], Assert.Single((await repository.ListCampaignsAsync(_merchant, CampaignStatus.Paused)).Campaigns).Id);

        var paused = (await repository.GetCampaignByIdAsync(ids[0], _merchant))!;
        // Changing the status through UpdateCampaignAsync moves the campaign out of the Paused
        // filter.
        paused.Status = CampaignStatus.Completed;
        await repository.UpdateCampaignAsync(paused);
        Assert.Empty((await repository.ListCampaignsAsync(_merchant, CampaignStatus.Paused)).Campaigns);
        Assert.True(await repository.DeleteCampaignAsync(ids[0], _merchant));
        Assert.Null(await repository.GetCampaignByIdAsync(ids[0], _merchant));
    }
}

public class MarketingAutomationRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Pages_and_counts_a_merchants_automations_by_status_type_and_tags()
    {
        var repository = new MarketingAutomationRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var start = DateTime.UtcNow.AddDays(-5);
        // Builds an automation dated that many days after start; an empty tag list is stored as
        // null, so the tag counts below also run over an automation whose Tags is null.
        MarketingAutomation Automation(int day, AutomationStatus status, AutomationType type, params string[] tags)
            => new() { Id = DbObjectId.NewId(), OwnerMerchantId = merchant, CreatedOnUtc = start.AddDays(day), Status = status, TriggerType = type, Tags = tags.Length == 0 ? null : tags.ToList() };
        var welcome = await repository.CreateAsync(Automation(0, AutomationStatus.Active, AutomationType.Welcome, "new"), DbObjectId.NewId());
        var cart = await repository.CreateAsync(Automation(1, AutomationStatus.Active, AutomationType.AbandonedCart, "cart", "sale"), DbObjectId.NewId());
        await repository.CreateAsync(Automation(2, AutomationStatus.Draft, AutomationType.Welcome), DbObjectId.NewId());

        Assert.Equal(3, await repository.GetCountAsync(merchant));
        // Among the Active automations, cart (day 1) is newer than welcome (day 0); paging one at
        // a time returns cart first, so the list is newest first.
        Assert.Equal(cart.Id, Assert.Single(await repository.GetPagedAsync(merchant, 1, 1, AutomationStatus.Active)).Id);
        Assert.Equal(welcome.Id, Assert.Single(await repository.GetPagedAsync(merchant, 2, 1, AutomationStatus.Active)).Id);
        // Both Welcome-type automations are counted, including the Draft, because no status filter
        // is given.
        Assert.Equal(2, await repository.GetCountAsync(merchant, automationType: AutomationType.Welcome));
        // welcome has the tag new and cart has sale, so each matches one of the listed tags.
        Assert.Equal(2, await repository.GetCountAsync(merchant, tags: new[] { "new", "sale" }));
        Assert.Equal(cart.Id, Assert.Single(await repository.GetPagedAsync(merchant, 1, 10, tags: new[] { "cart" })).Id);
        // Only welcome and cart are Active; the third automation is a Draft.
        Assert.Equal(2, (await repository.GetActiveAutomationsAsync(merchant)).Count);

        cart.Status = AutomationStatus.Paused;
        await repository.UpdateAsync(cart);
        Assert.Equal(AutomationStatus.Paused, (await repository.GetByIdAsync(cart.Id, merchant)).Status);
        // GetByIdAsync returns null for the right id under another merchant.
        Assert.Null(await repository.GetByIdAsync(cart.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(cart.Id, merchant));
    }
}

public class SocialMediaRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_posts_and_connected_accounts()
    {
        var repository = new SocialMediaRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        // The first post targets both Facebook and X and belongs to campaign c1; its status stays
        // at the default, which the Draft filter below matches. The third post belongs to another
        // merchant.
        var both = await repository.CreatePostAsync(new SocialMediaPost { OwnerMerchantId = merchant, Platforms = new() { SocialPlatform.Facebook, SocialPlatform.X }, CampaignId = "c1" });
        await repository.CreatePostAsync(new SocialMediaPost { OwnerMerchantId = merchant, Platforms = new() { SocialPlatform.X }, Status = PostStatus.Published });
        await repository.CreatePostAsync(new SocialMediaPost { OwnerMerchantId = DbObjectId.NewId(), Platforms = new() { SocialPlatform.Facebook } });

        // This merchant has two posts that target X; with pageSize 1 the page holds one post,
        // while total reports both.
        var (items, total) = await repository.ListPostsAsync(merchant, platform: SocialPlatform.X, pageSize: 1);
        Assert.Equal(2, total);
        Assert.Single(items);
        // A post that lists several platforms matches a filter on any one of them; the other
        // merchant's Facebook post is not returned.
        Assert.Equal(both.Id, Assert.Single((await repository.ListPostsAsync(merchant, platform: SocialPlatform.Facebook)).Items).Id);
        Assert.Equal(both.Id, Assert.Single((await repository.ListPostsAsync(merchant, status: PostStatus.Draft, campaignId: "c1")).Items).Id);
        both.Status = PostStatus.Scheduled;
        await repository.UpdatePostAsync(both);
        Assert.Equal(PostStatus.Scheduled, (await repository.GetPostByIdAsync(both.Id, merchant))!.Status);
        Assert.True(await repository.DeletePostAsync(both.Id, merchant));

        var x = await repository.CreateAccountAsync(new SocialMediaAccount { OwnerMerchantId = merchant, Platform = SocialPlatform.X });
        await repository.CreateAccountAsync(new SocialMediaAccount { OwnerMerchantId = merchant, Platform = SocialPlatform.Facebook });
        // X was connected first yet is listed second, so accounts are not returned in insertion
        // order.
        Assert.Equal(new[] { SocialPlatform.Facebook, SocialPlatform.X }, (await repository.GetAccountsAsync(merchant)).Select(a => a.Platform));
        Assert.True(await repository.DisconnectAccountAsync(x.Id, merchant));
        Assert.Single(await repository.GetAccountsAsync(merchant));
    }
}
