/*
 * Checks two pairs of repositories against a live database: the platform account and usage-event
 * repositories, and the Biz ones imported under aliases. Each test class derives from DbTest,
 * which supplies the Db and Config that every repository is built from. Tests seed rows through
 * small Create helpers, then compare balances, filters, orderings, aggregates and concurrent
 * outcomes with numbers worked out by hand. The Biz account test reads a record back through the
 * platform repository, which shows that both repositories share the same stored accounts.
 */
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Data.Platform.OmniChannel;
using BizAccountRepository = TorroZo.Data.Platform.Biz.OmniChannel.TalvoRoAccountRepository;
using BizUsageEventRepository = TorroZo.Data.Platform.Biz.OmniChannel.TalvoRoUsageEventRepository;

namespace TorroZo.Data.Platform.Tests.OmniChannel;

/// <summary>
/// Unscoped queries here, such as the active count of 1 and the empty GetAllAsync, only pass if the
/// store holds no other accounts when each test runs.
/// </summary>
public class TalvoRoAccountRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own merchant id, and
    /// merchant-scoped queries see only that test's rows.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Each read of this property builds a new repository, so tests copy it into a local once and
    /// reuse it.
    /// </summary>
    private TalvoRoAccountRepository Repository => new(Db, Config);

    /// <summary>
    /// Defaults give an active prepaid account with a zero low-balance threshold for the test's own
    /// merchant; only the balance is required.
    /// </summary>
    private Task<TalvoRoAccount> Create(decimal available, decimal threshold = 0m, bool active = true,
        DbObjectId? merchant = null, TalvoRoAccountType type = TalvoRoAccountType.Prepaid)
        => Repository.CreateAsync(new TalvoRoAccount
        {
            MerchantId = merchant ?? _merchant, AvailableBalance = available, LowBalanceThreshold = threshold,
            IsActive = active, AccountType = type
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_merchants_account()
    {
        var repository = Repository;
        var created = await repository.CreateAsync(new TalvoRoAccount
        {
            MerchantId = _merchant, AccountType = TalvoRoAccountType.Postpaid, Status = EntityStatus.Pending, IsActive = true
        });

        Assert.False(created.Id.IsNullOrEmpty());
        // The account was created as Pending but reads back Active, so CreateAsync replaces the
        // incoming status.
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(created.Id))!.Status);
        created.MerchantName = "Corner Shop";
        await repository.UpdateAsync(created);
        Assert.Equal("Corner Shop", Assert.Single(await repository.GetByMerchantAsync(_merchant)).MerchantName);
        Assert.Equal(created.Id, (await repository.GetByMerchantAndTypeAsync(_merchant, TalvoRoAccountType.Postpaid))!.Id);
        Assert.Null(await repository.GetByMerchantAndTypeAsync(_merchant, TalvoRoAccountType.Prepaid));
        Assert.Equal(1, await repository.GetActiveAccountsCountAsync());
        Assert.True(await repository.DeleteAsync(created.Id));
        // A second delete of the same id returns false rather than throwing.
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
        Assert.Empty(await repository.GetAllAsync());
        // An empty id is rejected with an InvalidOperationException wrapping an ArgumentException,
        // unlike an unknown id.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.DeleteAsync(DbObjectId.Empty));
        Assert.IsType<ArgumentException>(empty.InnerException);
    }

    [Fact]
    public async Task Funds_move_between_available_and_reserved_and_charges_count_as_usage()
    {
        var repository = Repository;
        var account = await Create(100m);

        // Trace: 100 + 50 gives 150 available; reserving 20 leaves 130 available and 20 reserved.
        Assert.True(await repository.AddFundsAsync(account.Id, 50m));
        Assert.True(await repository.ReserveFundsAsync(account.Id, 20m));
        // 131 exceeds the 130 still available, so the reserve fails; likewise releasing 21 fails
        // against only 20 reserved.
        Assert.False(await repository.ReserveFundsAsync(account.Id, 131m));
        Assert.False(await repository.ReleaseReservedFundsAsync(account.Id, 21m));
        // Releasing 5 moves it back: 130 + 5 = 135 available, 20 − 5 = 15 reserved.
        Assert.True(await repository.ReleaseReservedFundsAsync(account.Id, 5m));
        var stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((135m, 15m), (stored.AvailableBalance, stored.ReservedBalance));

        // The 15 charge is taken entirely from reserved (15 to 0); the 35 charge then comes from
        // available (135 to 100); usage sums to 50.
        Assert.True(await repository.ChargeAccountAsync(account.Id, 15m));   // reserved covers it
        Assert.True(await repository.ChargeAccountAsync(account.Id, 35m));   // then available does
        stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((100m, 0m), (stored.AvailableBalance, stored.ReservedBalance));
        Assert.Equal((50m, 50m), (stored.CurrentMonthUsage, stored.LifetimeUsage));
        Assert.NotNull(stored.LastTransactionUtc);

        var analytics = await repository.GetAccountUsageAnalyticsAsync(account.Id);
        Assert.Equal((50m, stored.LastTransactionUtc), (analytics.TotalUsage, (DateTime?)analytics.LastUsageDate));
        // An unknown account yields false, not an exception.
        Assert.False(await repository.AddFundsAsync(DbObjectId.NewId(), 1m));
        // A zero amount is refused with an ArgumentException wrapped in InvalidOperationException,
        // so amounts must be positive.
        var negative = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.AddFundsAsync(account.Id, 0m));
        Assert.IsType<ArgumentException>(negative.InnerException);
    }

    [Fact]
    public async Task A_charge_above_both_balances_fails_and_leaves_the_account_as_it_was()
    {
        var repository = Repository;
        var account = await Create(30m);
        Assert.True(await repository.ReserveFundsAsync(account.Id, 20m));

        // 25 fits neither 20 reserved nor 10 available, and the two are not combined, so the
        // charge fails with no usage or timestamp written.
        Assert.False(await repository.ChargeAccountAsync(account.Id, 25m));   // neither 20 reserved nor 10 available
        var stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((10m, 20m, 0m, (DateTime?)null),
            (stored.AvailableBalance, stored.ReservedBalance, stored.LifetimeUsage, stored.LastTransactionUtc));
        // With only the available balance passed, the reserved balance ends at zero too.
        Assert.True(await repository.UpdateAccountBalanceAsync(account.Id, 7m));
        stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((7m, 0m), (stored.AvailableBalance, stored.ReservedBalance));
    }

    [Fact]
    public async Task Concurrent_top_ups_reserves_and_charges_on_one_account_each_count_and_never_overdraw()
    {
        var repository = Repository;
        var account = await Create(10m);

        // Twenty calls run at once: ten top-ups of 5 and ten reserves of 1 give 10 + 50 − 10 = 50
        // available and 10 reserved; a lost update would change these totals.
        await Task.WhenAll(Enumerable.Range(0, 10).SelectMany(_ => new[]
            { repository.AddFundsAsync(account.Id, 5m), repository.ReserveFundsAsync(account.Id, 1m) }));
        var stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((50m, 10m), (stored.AvailableBalance, stored.ReservedBalance));
        // Releasing all ten reserves returns available to 60 and reserved to 0.
        await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => repository.ReleaseReservedFundsAsync(account.Id, 1m)));
        // Twenty concurrent charges of 4 against 60: exactly 15 succeed and 5 fail, leaving 0 with
        // lifetime usage 60, so none overdraws.
        var charged = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => repository.ChargeAccountAsync(account.Id, 4m)));

        stored = (await repository.GetByIdAsync(account.Id))!;
        Assert.Equal((15, 0m, 0m, 60m), (charged.Count(c => c), stored.AvailableBalance, stored.ReservedBalance, stored.LifetimeUsage));
    }

    [Fact]
    public async Task Low_balance_accounts_are_the_active_ones_at_or_under_their_threshold_largest_shortfall_first()
    {
        var repository = Repository;
        // Shortfalls are threshold minus balance: 10 here, 80 for large, 0 at the threshold and
        // 500 for the other merchant; the 60/50 and inactive accounts are excluded.
        var small = await Create(40m, threshold: 50m);
        var large = await Create(20m, threshold: 100m);
        var atThreshold = await Create(10m, threshold: 10m);
        await Create(60m, threshold: 50m);
        await Create(0m, threshold: 50m, active: false);
        var elsewhere = await Create(0m, threshold: 500m, merchant: DbObjectId.NewId());

        // Without a merchant, every merchant is included, ordered by largest shortfall: 500, 80,
        // 10, 0.
        Assert.Equal(new[] { elsewhere.Id, large.Id, small.Id, atThreshold.Id },
            (await repository.GetLowBalanceAccountsAsync()).Select(a => a.Id));
        Assert.Equal(new[] { large.Id, small.Id, atThreshold.Id },
            (await repository.GetLowBalanceAccountsAsync(_merchant)).Select(a => a.Id));
        // The three low-balance accounts of this merchant also count as needing attention.
        Assert.Equal(3, (await repository.GetAccountsRequiringAttentionAsync(_merchant)).Count);
        // Sorted by balance ascending instead of shortfall, the same three come out as 10, 20, 40.
        Assert.Equal(new[] { atThreshold.Id, large.Id, small.Id }, (await repository.GetAccountsAsync(_merchant, isActive: true,
            hasLowBalance: true, sortBy: "balance", sortDirection: "asc")).Select(a => a.Id));
    }

    [Fact]
    public async Task Auto_recharge_tops_up_the_active_enabled_accounts_at_or_under_their_top_up_threshold()
    {
        var repository = Repository;
        // Local helper shadows the class one so that it can set the auto top-up fields, each
        // top-up adding 25.
        async Task<TalvoRoAccount> Create(decimal available, decimal threshold, bool enabled = true, bool active = true)
            => await repository.CreateAsync(new TalvoRoAccount
            {
                MerchantId = _merchant, AvailableBalance = available, IsActive = active, AutoTopUpEnabled = enabled,
                AutoTopUpThreshold = threshold, AutoTopUpAmount = 25m
            });
        var shortBy10 = await Create(40m, 50m);
        var shortBy80 = await Create(20m, 100m);
        var atThreshold = await Create(30m, 30m);
        await Create(60m, 50m);
        await Create(0m, 50m, enabled: false);
        await Create(0m, 50m, active: false);

        // Eligible accounts are enabled, active and at or under their top-up threshold, ordered by
        // shortfall: 80, 10, 0.
        Assert.Equal(new[] { shortBy80.Id, shortBy10.Id, atThreshold.Id },
            (await repository.GetAccountsEligibleForAutoRechargeAsync()).Select(a => a.Id));
        // Each eligible account gains 25: 40 to 65, 20 to 45, 30 to 55.
        Assert.True(await repository.BulkProcessAutoRechargeAsync());
        Assert.Equal(new[] { 65m, 45m, 55m },
            (await Task.WhenAll(new[] { shortBy10, shortBy80, atThreshold }.Select(a => repository.GetByIdAsync(a.Id))))
            .Select(a => a!.AvailableBalance));
        // After one run only the 45 against 100 stays eligible; 65 is above 50 and 55 above 30.
        Assert.Equal(shortBy80.Id, Assert.Single(await repository.GetAccountsEligibleForAutoRechargeAsync()).Id);
    }

    [Fact]
    public async Task Balance_statistics_total_every_balance_and_take_average_and_median_of_the_available()
    {
        var repository = Repository;
        // Three prepaid accounts of 10, 20 and 30 with threshold 15; only the 10 counts as low
        // balance.
        foreach (var available in new[] { 10m, 20m, 30m })
            await Create(available, threshold: 15m);
        var postpaid = await Create(1500m, type: TalvoRoAccountType.Postpaid);
        // The postpaid account keeps 1500 available and gets 40 pending and 60 reserved.
        await repository.UpdateAccountBalanceAsync(postpaid.Id, 1500m, pendingBalance: 40m, reservedBalance: 60m);
        await Create(5000m, merchant: DbObjectId.NewId());

        var statistics = await repository.GetAccountBalanceStatisticsAsync(_merchant);

        // The total adds every balance: 1560 available + 40 pending + 60 reserved = 1660; the
        // other merchant's 5000 is left out.
        Assert.Equal((1660m, 1560m, 40m, 60m), (statistics.TotalBalance, statistics.TotalAvailableBalance,
            statistics.TotalPendingBalance, statistics.TotalReservedBalance));
        // Average and median use available balances only: 1560 / 4 = 390, and the median of 10,
        // 20, 30, 1500 is (20 + 30) / 2 = 25.
        Assert.Equal((390m, 25m), (statistics.AverageBalance, statistics.MedianBalance));
        Assert.Equal((1, 1), (statistics.LowBalanceAccounts, statistics.HighBalanceAccounts));
        // The prepaid share is 10 + 20 + 30 = 60.
        Assert.Equal(60m, statistics.BalanceByAccountType[TalvoRoAccountType.Prepaid]);
        Assert.Equal(1660m, await repository.GetTotalBalanceAsync(_merchant));
        // Without a merchant, only available balances are summed across merchants: 1560 + 5000 =
        // 6560.
        Assert.Equal(6560m, await repository.GetTotalAvailableBalanceAsync());
        // An unknown merchant yields zeroed statistics rather than an error.
        Assert.Equal(0m, (await repository.GetAccountBalanceStatisticsAsync(DbObjectId.NewId())).TotalBalance);
    }

    [Fact]
    public async Task Top_spending_ranks_by_lifetime_usage_or_by_the_usage_events_of_a_period()
    {
        var repository = Repository;
        var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
        var lifetime = await Create(100m);
        var period = await Create(100m);
        Assert.True(await repository.ChargeAccountAsync(lifetime.Id, 90m));
        Assert.True(await repository.ChargeAccountAsync(period.Id, 10m));
        // Events are inserted straight into the collection; the 90 event falls the day before, so
        // it counts for lifetime but not for the period.
        foreach (var (account, hours, cost) in new[] { (lifetime, -24.0, 90m), (lifetime, 2, 1m), (period, 3, 10m) })
            await Db.TalvoRoUsageEvents.InsertAsync(new TalvoRoUsageEvent
                { AccountId = account.Id, MerchantId = _merchant, EventTimestamp = day.AddHours(hours), TotalCost = cost });

        // With no period, ranking uses lifetime usage: 90 before 10.
        Assert.Equal(new[] { lifetime.Id, period.Id }, (await repository.GetTopSpendingAccountsAsync()).Select(a => a.Id));
        // Within the day only the 1 and 10 events count, so the order flips.
        Assert.Equal(new[] { period.Id, lifetime.Id }, (await repository.GetTopSpendingAccountsAsync(5, day, day.AddDays(1))).Select(a => a.Id));
        // A count of 1 with only a start date keeps the top one, the account with the 10 event.
        Assert.Equal(period.Id, Assert.Single(await repository.GetTopSpendingAccountsAsync(1, day)).Id);
    }

    [Fact]
    public async Task Lists_accounts_filtered_sorted_and_paged()
    {
        var repository = Repository;
        var used = DateTime.UtcNow.AddDays(-10);
        // Balances are seeded out of order so that sorting is visible; the 250 account belongs to
        // another merchant.
        foreach (var available in new[] { 300m, 100m, 500m, 200m })
            await Create(available);
        var lastUsed = await Create(400m);
        lastUsed.LastTransactionUtc = used;
        await repository.UpdateAsync(lastUsed);
        await Create(250m, merchant: DbObjectId.NewId());

        // minBalance 150 keeps 200, 300, 400, 500 ascending; page 2 of size 2 gives 400, 500, so
        // pages start at 1.
        var page = await repository.GetAccountsAsync(merchantId: _merchant, minBalance: 150m, sortBy: "balance",
            sortDirection: "asc", page: 2, pageSize: 2);
        // All five come back, including the accounts with no last transaction, so a missing
        // timestamp counts as not used since; uppercase ASC is accepted too.
        var notUsedSince = await repository.GetCollectionAsync(merchantId: _merchant, lastUsedBefore: used.AddDays(1),
            sortBy: "balance", sortDirection: "ASC");
        // Not limited to a merchant: maxBalance 250 keeps 250, 200, 100, sorted descending.
        var sterling = await repository.GetSterlingAccounts(maxBalance: 250m, sortBy: "balance", sortDirection: "desc");

        Assert.Equal(new[] { 400m, 500m }, page.Select(a => a.AvailableBalance));
        Assert.Equal(new[] { 100m, 200m, 300m, 400m, 500m }, notUsedSince.Select(a => a.AvailableBalance));
        Assert.Equal(new[] { 250m, 200m, 100m }, sterling.Select(a => a.AvailableBalance));
        // Only the account given a last transaction ten days ago falls after the eleven-day
        // cutoff.
        Assert.Equal(lastUsed.Id, Assert.Single(await repository.GetAccountsWithRecentActivityAsync(used.AddDays(-1))).Id);
    }
}

public class TalvoRoUsageEventRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// All event times are offsets in hours from this fixed midnight UTC.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);

    private readonly DbObjectId _account = DbObjectId.NewId();

    private readonly DbObjectId _merchant = DbObjectId.NewId();

    private TalvoRoUsageEventRepository Repository => new(Db, Config);

    /// <summary>
    /// Events default to ApiCall for the test's own account and merchant, with hours added to Day.
    /// </summary>
    private Task<TalvoRoUsageEvent> Create(double hours, decimal cost, TalvoRoUsageType type = TalvoRoUsageType.ApiCall,
        DbObjectId? account = null, string? description = null)
        => Repository.CreateAsync(new TalvoRoUsageEvent
        {
            AccountId = account ?? _account, MerchantId = _merchant, EventTimestamp = Day.AddHours(hours),
            TotalCost = cost, UsageType = type, EventDescription = description
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_an_accounts_usage_events()
    {
        var repository = Repository;
        // Created without a timestamp; the assertion after the next line shows CreateAsync fills
        // one in.
        var created = await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = _account, MerchantId = _merchant, TotalCost = 3m });
        await Create(1, 4m, account: DbObjectId.NewId());

        Assert.False(created.Id.IsNullOrEmpty());
        Assert.NotEqual(default, created.EventTimestamp);
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(created.Id)).Status);
        created.EventName = "label";
        await repository.UpdateAsync(created);
        Assert.Equal("label", Assert.Single(await repository.GetByAccountAsync(_account)).EventName);
        // The merchant query also includes the other account's event, hence 2.
        Assert.Equal(2, (await repository.GetByMerchantAsync(_merchant)).Count);
        Assert.Equal(1, await repository.GetUsageEventsCountByAccountAsync(_account));
        Assert.Equal(3m, await repository.CalculateTotalUsageAmountAsync(_account));
        Assert.True(await repository.DeleteAsync(created.Id));
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
        // After the delete, only the other account's event remains.
        Assert.Equal(1, await repository.GetTotalUsageEventsCountAsync());
    }

    [Fact]
    public async Task Lists_an_accounts_events_filtered_by_type_date_and_amount_sorted_and_paged()
    {
        var repository = Repository;
        // Account ApiCall costs 5, 50, 20, 40 and 30 fall within the first day, while 60 at hour
        // 30 is outside it; a 45 Storage event and another account's 35 are added.
        foreach (var (hours, cost) in new[] { (1.0, 5m), (2, 50m), (3, 20m), (4, 40m), (5, 30m), (30, 60m) })
            await Create(hours, cost);
        await Create(2.5, 45m, TalvoRoUsageType.Storage);
        await Create(2, 35m, account: DbObjectId.NewId());

        // ApiCall, first day, at least 10 gives 50, 20, 40, 30; descending 50, 40, 30, 20; page 2
        // of size 2 is 30, 20.
        var page = await repository.GetUsageEventsAsync(_account, usageType: TalvoRoUsageType.ApiCall, fromDate: Day,
            toDate: Day.AddHours(24), minAmount: 10m, sortBy: "TotalCost", sortDirection: "DESC", page: 2, pageSize: 2);
        // Unprocessed and at most 45 across all types gives 5, 20, 40, 30, 45; ascending, the
        // first three are 5, 20, 30.
        var filtered = await repository.GetUsageEventsWithFiltersAsync(_account, processed: false, maxAmount: 45m,
            sortBy: "amount", sortDirection: "asc", page: 1, pageSize: 3);
        var byType = await repository.GetUsageEventsCountByTypeAsync(_account);

        Assert.Equal(new[] { 30m, 20m }, page.Select(e => e.TotalCost));
        Assert.Equal(new[] { 5m, 20m, 30m }, filtered.Select(e => e.TotalCost));
        Assert.Equal((6, 1), (byType[TalvoRoUsageType.ApiCall], byType[TalvoRoUsageType.Storage]));
        // The high-amount cutoff of 50 is inclusive, and the results come largest first.
        Assert.Equal(new[] { 60m, 50m }, (await repository.GetHighAmountEventsAsync(50m, _account)).Select(e => e.TotalCost));
    }

    [Fact]
    public async Task Search_matches_description_of_the_accounts_events_newest_first()
    {
        var repository = Repository;
        await Create(1, 1m, description: "label printed");
        await Create(2, 1m, description: "labels reprinted");
        await Create(3, 1m, description: "other");
        await Create(4, 1m, account: DbObjectId.NewId(), description: "label printed");

        // Matching is by substring, so "labels reprinted" matches; results come newest first, and
        // the other account's match is excluded.
        Assert.Equal(new[] { "labels reprinted", "label printed" },
            (await repository.SearchUsageEventsAsync("label", _account)).Select(e => e.EventDescription));
        // A whitespace-only term returns nothing.
        Assert.Empty(await repository.SearchUsageEventsAsync(" "));
    }

    [Fact]
    public async Task Unprocessed_events_come_oldest_first_until_marked_processed_and_old_processed_ones_are_purged()
    {
        var repository = Repository;
        // Created out of time order, so the oldest-first assertion shows ordering by
        // EventTimestamp rather than insertion.
        var later = await Create(5, 1m);
        var earlier = await Create(1, 1m);
        var middle = await Create(3, 1m);
        await Create(2, 1m, account: DbObjectId.NewId());
        var processedAt = Day.AddDays(1);

        Assert.Equal(new[] { earlier.Id, middle.Id, later.Id }, (await repository.GetUnprocessedEventsAsync(_account)).Select(e => e.Id));
        // Including an unknown id still returns true; the known event gets processedAt.
        Assert.True(await repository.MarkEventsAsBillingProcessedAsync(new List<DbObjectId> { earlier.Id, DbObjectId.NewId() }, processedAt));
        // The middle event is stamped two days after processedAt, which keeps it past the purge
        // cutoff below.
        Assert.True(await repository.BulkMarkAsProcessedAsync(new List<DbObjectId> { middle.Id }, processedAt.AddDays(2)));

        Assert.Equal(later.Id, Assert.Single(await repository.GetUnprocessedEventsAsync(_account)).Id);
        Assert.Equal(later.Id, Assert.Single(await repository.GetEventsPendingBilling(_account)).Id);
        Assert.Equal(processedAt, (await repository.GetByIdAsync(earlier.Id)).ProcessedUtc);
        Assert.Equal(2, await repository.GetProcessedEventsCountAsync());
        Assert.Equal(2, (await repository.GetUsageEventsAsync(_account, billingProcessed: true)).Count);
        // Cutoff processedAt + 1 day removes only the earlier event; the middle one was processed
        // after it.
        Assert.Equal(1, await repository.DeleteOldProcessedEventsAsync(processedAt.AddDays(1)));
        Assert.Null(await repository.GetByIdAsync(earlier.Id));
        // Setting billing status false makes the middle event unprocessed again, giving 2 with the
        // later one.
        Assert.True(await repository.BulkUpdateBillingStatusAsync(new List<DbObjectId> { middle.Id }, false));
        Assert.Equal(2, (await repository.GetUnprocessedEventsAsync(_account)).Count);
    }

    [Fact]
    public async Task Analytics_and_trends_cover_the_accounts_events_in_the_date_range()
    {
        var repository = Repository;
        // Daily totals over four days: day 0 is 10, day 1 is 5 + 15 = 20, day 2 is 30, day 3 is
        // 40.
        await Create(10, 10m);
        await Create(24 + 9, 5m, TalvoRoUsageType.Storage);
        await Create(24 + 23.5, 15m);
        await Create(48 + 1, 30m, TalvoRoUsageType.Messaging);
        await Create(72 + 1, 40m);
        // At minus 48 hours this falls in the equal-length period before Day, so it feeds
        // PreviousPeriodCost only.
        await Create(-48, 50m);                                       // the previous period
        await Create(12, 500m, account: DbObjectId.NewId());

        var analytics = await repository.GetUsageAnalyticsAsync(_account, Day, Day.AddDays(4));
        var trends = await repository.GetUsageTrendsAsync(_account, Day, Day.AddDays(4), "day");
        var fitted = await repository.GetUsageTrendsAsync(_account, Day, Day.AddDays(4));
        var summary = await repository.GetUsageSummary(_account, Day, Day.AddDays(4));

        // The 100 sums five events; the earlier 50 and the other account's 500 are excluded.
        Assert.Equal((100m, 5), (analytics.TotalUsage, analytics.Summary.TotalEvents));
        Assert.Equal(new[] { 10m, 20m, 30m, 40m }, analytics.DailyUsage.OrderBy(d => d.Key).Select(d => d.Value));
        Assert.Equal((40m, Day.AddDays(3)), (analytics.PeakDayUsage, analytics.PeakUsageDate));
        // Cost totals are ApiCall 65, Messaging 30, Storage 5, and the listed order matches both
        // their descending cost and the alphabet.
        Assert.Equal(new[] { "ApiCall", "Messaging", "Storage" }, analytics.TopUsageCategories);
        // 750 is 100 over four days scaled to 30 days; 133.33 matches the last two days (70)
        // against the first two (30): (70 − 30) / 30 × 100.
        Assert.Equal((750m, 133.33m), (analytics.AverageMonthlyUsage, Math.Round(analytics.UsageGrowthRate, 2)));
        // Change is (100 − 50) / 50 × 100 = 100 percent.
        Assert.Equal((100m, 50m, 100m, "INCREASING"), (trends.TotalCost, trends.PreviousPeriodCost, trends.ChangePercent, trends.TrendLabel));
        Assert.Equal(("ApiCall", 40m), (trends.TopUsageType, trends.PeakDailyUsage));
        // Daily totals 10, 20, 30, 40 rise by exactly 10 a day, matching a fitted slope of 10 with
        // a perfect strength of 1.
        Assert.Equal((10m, 1m), (fitted.TrendDirection, fitted.TrendStrength));
        Assert.Equal(new[] { "Usage is trending upward", "Strong trend pattern detected" }, fitted.TrendInsights);
        Assert.Equal((_merchant, _merchant), (summary.MerchantId, fitted.MerchantId));
        // Average per event is 100 / 5 = 20; ApiCall has three events in range.
        Assert.Equal((100m, 20m, 3), (summary.TotalUsageAmount, summary.AverageEventAmount, summary.EventCountByType[TalvoRoUsageType.ApiCall]));
        // Events per day: 1, 2, 1, 1, with the 23.5-hour event still counted in day 1.
        Assert.Equal(new[] { 1, 2, 1, 1 }, (await repository.GetUsageTrends(_account, Day, Day.AddDays(4))).DataPoints.Select(p => p.UsageCount));
        Assert.Equal(4, (await repository.GetEventsGroupedByDateAsync(_account, Day, Day.AddDays(4))).Count);
    }

    [Fact]
    public async Task Top_usage_ranks_merchants_by_their_total_cost_in_the_range()
    {
        var repository = Repository;
        var other = DbObjectId.NewId();
        await Create(1, 2m);
        await Create(2, 3m);
        await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = DbObjectId.NewId(), MerchantId = other, EventTimestamp = Day.AddHours(3), TotalCost = 7m });
        await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = DbObjectId.NewId(), MerchantId = other, EventTimestamp = Day.AddDays(-1), TotalCost = 9m });

        var top = await repository.GetTopUsageAccountsAsync(5, Day, Day.AddDays(1));

        // Despite the method name, results group by merchant: the other merchant's 7 leads, and
        // its 9 from the previous day is out of range; this merchant has 2 + 3 from two events.
        Assert.Equal(new[] { (other, 7m, 1), (_merchant, 5m, 2) }, top.Select(t => (t.MerchantId, t.TotalUsage, t.EventCount)));
        // With a count of 1 and no range, exactly one entry comes back.
        Assert.Single(await repository.GetTopUsageAccountsAsync(1));
    }
}

public class BizTalvoRoAccountRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Keeps_accounts_and_moves_amounts_in_and_out_of_named_wallets()
    {
        var repository = new BizAccountRepository(Db, Config);
        var owner = DbObjectId.NewId();
        // The Biz repository takes string ids, converted from the stored DbObjectId.
        var account = await repository.CreateAsync(new TalvoRoAccount { AccountNumber = "T-1", OwnerId = owner, OwnerType = "merchant" });
        await repository.CreateAsync(new TalvoRoAccount { AccountNumber = "T-2", OwnerId = DbObjectId.NewId() });
        var id = account.Id.ToString();

        // Amounts collect per wallet name: fees reaches 10 + 5 = 15 and postage 4.
        Assert.True(await repository.AddToWalletAsync(id, "fees", 10m));
        Assert.True(await repository.AddToWalletAsync(id, "fees", 5m));
        Assert.True(await repository.AddToWalletAsync(id, "postage", 4m));
        // A withdrawal above the wallet's 15 fails, as does one from a wallet never funded.
        Assert.False(await repository.WithdrawFromWalletAsync(id, "fees", 15.01m));
        Assert.False(await repository.WithdrawFromWalletAsync(id, "refunds", 1m));
        Assert.True(await repository.WithdrawFromWalletAsync(id, "fees", 15m));
        // After fees drops to 0, only postage's 4 remains in the balance.
        Assert.Equal(4m, await repository.GetBalanceAsync(id));
        Assert.NotNull((await repository.GetByIdAsync(id)).LastTransactionUtc);
        Assert.Equal(0m, await repository.GetBalanceAsync(DbObjectId.NewId().ToString()));
        // A string that is not an id gives false rather than throwing.
        Assert.False(await repository.AddToWalletAsync("not an id", "fees", 1m));

        // Thirty concurrent deposits of 1 refill fees to 30; of 45 concurrent withdrawals, exactly
        // 30 succeed and postage's 4 remains.
        await Task.WhenAll(Enumerable.Range(0, 30).Select(_ => repository.AddToWalletAsync(id, "fees", 1m)));
        var withdrawn = await Task.WhenAll(Enumerable.Range(0, 45).Select(_ => repository.WithdrawFromWalletAsync(id, "fees", 1m)));
        Assert.Equal((30, 4m), (withdrawn.Count(w => w), await repository.GetBalanceAsync(id)));

        Assert.Equal("T-1", Assert.Single(await repository.ListAsync(ownerId: owner.ToString())).AccountNumber);
        // The page is 1-based; page 2 of size 1 returns the second stored account.
        Assert.Equal("T-2", Assert.Single(await repository.ListAsync(page: 2, pageSize: 1)).AccountNumber);
        account.OwnerType = "customer";
        Assert.True(await repository.UpdateAsync(account));
        // Read back through the platform repository, which sees the same stored record.
        Assert.Equal("customer", (await new TalvoRoAccountRepository(Db, Config).GetByIdAsync(account.Id))!.OwnerType);
        Assert.True(await repository.DeleteAsync(id));
        Assert.Null(await repository.GetByIdAsync(id));
        // Updating a deleted account returns false.
        Assert.False(await repository.UpdateAsync(account));
    }
}

public class BizTalvoRoUsageEventRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Keeps_usage_events_and_totals_an_accounts_spending_without_reversed_ones()
    {
        var repository = new BizUsageEventRepository(Db, Config);
        var account = DbObjectId.NewId();
        var first = await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = account, EventType = "label", Amount = 4m });
        await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = account, EventType = "sms", Amount = 2.5m });
        await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = account, EventType = "label", Amount = 9m, IsReversed = true });
        await repository.CreateAsync(new TalvoRoUsageEvent { AccountId = DbObjectId.NewId(), EventType = "label", Amount = 1m });

        // Only this account's non-reversed events count: 4 + 2.5 = 6.5; the reversed 9 and the
        // other account's 1 are left out.
        Assert.Equal(6.5m, await repository.TotalSpentAsync(account.ToString()));
        // Listing by type still includes the reversed label event, giving 2.
        Assert.Equal(2, (await repository.ListAsync(accountId: account.ToString(), eventType: "label")).Count);
        // Four events in total, so page 2 of size 3 holds the last one.
        Assert.Single(await repository.ListAsync(page: 2, pageSize: 3));
        Assert.Equal("label", (await repository.GetByIdAsync(first.Id.ToString())).EventType);
        Assert.True(await repository.DeleteAsync(first.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(first.Id.ToString()));
    }
}
