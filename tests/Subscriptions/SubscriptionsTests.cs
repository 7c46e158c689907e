using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Data.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Tests.Subscriptions;

public class SubscriptionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Each call makes a new customer unless one is given, and a subscription number of "S-" plus
    /// six hex digits of a new Guid.
    /// </summary>
    private Task<Subscription> Create(SubscriptionRepository repository, SubscriptionStatus status, decimal amount = 0m,
        BillingCyclePeriod period = BillingCyclePeriod.Monthly, DateTime? nextBilling = null, DateTime? trialEnd = null, DbObjectId? customer = null)
        => repository.CreateAsync(new Subscription
        {
            OwnerMerchantId = _merchant, Status = status, RecurringAmount = amount, BillingPeriod = period,
            NextBillingDateUtc = nextBilling, TrialEndUtc = trialEnd, CustomerId = customer ?? DbObjectId.NewId(),
            SubscriptionNumber = "S-" + Guid.NewGuid().ToString("N")[..6]
        });

    [Fact]
    public async Task Stores_subscriptions_and_queries_them_by_customer_and_status()
    {
        var repository = new SubscriptionRepository(Db, Config);
        var customer = DbObjectId.NewId();
        var first = await Create(repository, SubscriptionStatus.Active, customer: customer);
        await Create(repository, SubscriptionStatus.Cancelled, customer: customer);
        await Create(repository, SubscriptionStatus.Active);

        Assert.Equal(first.Id, (await repository.GetBySubscriptionNumberAsync(first.SubscriptionNumber, _merchant))!.Id);
        // Both of the customer's subscriptions count, whatever their status, while the Active
        // filter below picks two across customers.
        Assert.Equal(2, (await repository.GetByCustomerIdAsync(customer, _merchant)).Count);
        Assert.Equal(2, (await repository.GetByStatusAsync(SubscriptionStatus.Active, _merchant)).Count);
        var (page, total) = await repository.QuerySubscriptionsAsync(_merchant, customerId: customer, status: SubscriptionStatus.Active);
        Assert.Equal((1L, first.Id), (total, Assert.Single(page).Id));
        // An empty customer id filters nothing: all three subscriptions are counted.
        Assert.Equal(3, (await repository.QuerySubscriptionsAsync(_merchant, customerId: DbObjectId.Empty)).total);

        first.Status = SubscriptionStatus.Paused;
        await repository.UpdateAsync(first);
        Assert.Equal(SubscriptionStatus.Paused, (await repository.GetByIdAsync(first.Id, _merchant))!.Status);
        // DeleteAsync reports true for an existing record, and the record is gone afterwards.
        Assert.True(await repository.DeleteAsync(first.Id, _merchant));
        Assert.Null(await repository.GetByIdAsync(first.Id, _merchant));
    }

    [Fact]
    public async Task Statistics_count_by_status_and_sum_active_monthly_revenue()
    {
        var repository = new SubscriptionRepository(Db, Config);
        await Create(repository, SubscriptionStatus.Active, 10.5m);
        await Create(repository, SubscriptionStatus.Active, 20m);
        await Create(repository, SubscriptionStatus.Active, 100m, BillingCyclePeriod.Yearly);
        await Create(repository, SubscriptionStatus.Trialing, 7m);
        await Create(repository, SubscriptionStatus.PastDue, 8m);
        await Create(repository, SubscriptionStatus.Cancelled, 9m);

        var statistics = await repository.GetStatisticsAsync(_merchant);

        // Six records: three Active, one each of Trialing, PastDue and Cancelled.
        Assert.Equal((6, 3, 1, 1, 1), (statistics.TotalSubscriptions, statistics.ActiveSubscriptions, statistics.TrialingSubscriptions,
            statistics.PastDueSubscriptions, statistics.CancelledSubscriptions));
        // Only the two Active monthly amounts add up, 10.5 + 20 = 30.5; the yearly 100 and the
        // amounts of other statuses are left out.
        Assert.Equal(30.5m, statistics.TotalMonthlyRecurringRevenue);
        // Four is one more than the three Active records, so this count also takes in one of the
        // Trialing or PastDue ones.
        Assert.Equal(4, await repository.CountActiveSubscriptionsAsync(_merchant));
    }

    [Fact]
    public async Task Finds_subscriptions_due_for_billing_and_trials_ending_soon()
    {
        var repository = new SubscriptionRepository(Db, Config);
        var now = DateTime.UtcNow;
        var overdue = await Create(repository, SubscriptionStatus.PastDue, nextBilling: now.AddDays(-3));
        var due = await Create(repository, SubscriptionStatus.Active, nextBilling: now.AddDays(-1));
        await Create(repository, SubscriptionStatus.Cancelled, nextBilling: now.AddDays(-1));
        await Create(repository, SubscriptionStatus.Active, nextBilling: now.AddDays(1));
        var ending = await Create(repository, SubscriptionStatus.Trialing, trialEnd: now.AddDays(2));
        await Create(repository, SubscriptionStatus.Trialing, trialEnd: now.AddDays(-1));
        await Create(repository, SubscriptionStatus.Trialing, trialEnd: now.AddDays(9));

        // Due subscriptions are Active or PastDue with a billing date before now, earliest first:
        // the one 3 days overdue precedes the one 1 day overdue, while the Cancelled and the
        // future one are excluded.
        Assert.Equal(new[] { overdue.Id, due.Id }, (await repository.GetSubscriptionsDueForBillingAsync(now)).Select(s => s.Id));
        // Only the trial ending in 2 days falls within 3 days ahead; the one ended yesterday and
        // the one in 9 days do not.
        Assert.Equal(ending.Id, Assert.Single(await repository.GetExpiringTrialsAsync(3)).Id);
        // The explicit range from 2 days back to 2 days ahead holds the trials ending at -1 and +2
        // days.
        Assert.Equal(2, (await repository.GetExpiringTrialsAsync(now.AddDays(-2), now.AddDays(2))).Count);
        // Without a merchant argument all three Trialing records are returned.
        Assert.Equal(3, (await repository.GetByStatusAsync(SubscriptionStatus.Trialing)).Count);
    }
}

public class SubscriptionBillingRecordRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    /// <summary>
    /// A fixed UTC day anchors every billing date, so ranges in these tests are exact.
    /// </summary>
    private readonly DateTime _day = new(2024, 5, 10, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A record's billing date and period start are the anchor day plus daysLater, and the period
    /// ends 30 days after that.
    /// </summary>
    private Task<SubscriptionBillingRecord> Bill(SubscriptionBillingRecordRepository repository, BillingStatus status, decimal amount,
        int daysLater = 0, DbObjectId? merchant = null, DbObjectId? subscription = null)
        => repository.CreateAsync(new SubscriptionBillingRecord
        {
            OwnerMerchantId = merchant ?? _merchant, SubscriptionId = subscription ?? DbObjectId.NewId(), Status = status, Amount = amount,
            BillingDate = _day.AddDays(daysLater), PeriodStartUtc = _day.AddDays(daysLater), PeriodEndUtc = _day.AddDays(daysLater + 30)
        });

    [Fact]
    public async Task Stores_billing_records_of_a_subscription_and_its_periods()
    {
        var repository = new SubscriptionBillingRecordRepository(Db, Config);
        var subscription = DbObjectId.NewId();
        var first = await Bill(repository, BillingStatus.Successful, 10m, subscription: subscription);
        var second = await Bill(repository, BillingStatus.Pending, 10m, 30, subscription: subscription);

        // Records of one subscription come newest first: the one billed at day 30 precedes the one
        // at day 0.
        Assert.Equal(new[] { second.Id, first.Id }, (await repository.GetBySubscriptionIdAsync(subscription, _merchant)).Select(r => r.Id));
        Assert.Equal(first.Id, (await repository.GetBySubscriptionAndPeriodAsync(subscription, _day, _day.AddDays(30)))!.Id);
        // The period must match exactly; an end one day later finds nothing.
        Assert.Null(await repository.GetBySubscriptionAndPeriodAsync(subscription, _day, _day.AddDays(31)));
        second.Status = BillingStatus.Successful;
        await repository.UpdateAsync(second);
        Assert.Equal(BillingStatus.Successful, (await repository.GetByIdAsync(second.Id, _merchant))!.Status);
        // The record dated day 30 counts in a range ending at day 30, so that end is inclusive.
        Assert.Equal(2, (await repository.GetByStatusAsync(BillingStatus.Successful, _merchant, _day, _day.AddDays(30))).Count);
        // With limit 1 the newest successful record is the one returned.
        Assert.Equal(second.Id, Assert.Single(await repository.GetByStatusAsync(BillingStatus.Successful, _merchant, limit: 1)).Id);
    }

    [Fact]
    public async Task Statistics_and_revenue_come_from_the_records_in_the_range()
    {
        var repository = new SubscriptionBillingRecordRepository(Db, Config);
        await Bill(repository, BillingStatus.Successful, 10m);
        await Bill(repository, BillingStatus.Successful, 30.25m, 1);
        await Bill(repository, BillingStatus.Failed, 99m, 2);
        await Bill(repository, BillingStatus.Refunded, 5m, 2);
        await Bill(repository, BillingStatus.Successful, 1000m, 40);
        await Bill(repository, BillingStatus.Successful, 500m, merchant: DbObjectId.NewId());

        // The range covers days 0 to 2: four records of this merchant fall in it, while the day-40
        // record and the other merchant's record stay out.
        var statistics = await repository.GetStatisticsAsync(_merchant, _day, _day.AddDays(2));

        // Four in total, two Successful, one Failed; the Refunded record is only part of the
        // total.
        Assert.Equal((4, 2, 1), (statistics.TotalBillings, statistics.SuccessfulBillings, statistics.FailedBillings));
        Assert.Equal(40.25m, statistics.TotalRevenue);
        // The average is over successful records, 40.25 / 2 = 20.125, not over all four.
        Assert.Equal(20.125m, statistics.AverageTransactionValue);
        Assert.Equal(40.25m, await repository.GetTotalRevenueAsync(_merchant, _day, _day.AddDays(2)));
        var empty = await repository.GetStatisticsAsync(_merchant, _day.AddDays(100), _day.AddDays(101));
        // A range without records gives an average of 0.
        Assert.Equal((0, 0m), (empty.TotalBillings, empty.AverageTransactionValue));
    }

    [Fact]
    public async Task Failed_records_are_retried_when_due_until_the_third_attempt()
    {
        var repository = new SubscriptionBillingRecordRepository(Db, Config);
        // A failed record is created first and then updated with its attempt count and optional
        // retry date, as creation here sets neither.
        async Task<SubscriptionBillingRecord> Failed(int attempts, int? retryInDays)
        {
            var record = await Bill(repository, BillingStatus.Failed, 1m);
            record.AttemptCount = attempts;
            record.NextRetryDateUtc = retryInDays.HasValue ? _day.AddDays(retryInDays.Value) : null;
            return await repository.UpdateAsync(record);
        }
        var later = await Failed(2, -1);
        var earlier = await Failed(1, -2);
        await Failed(3, -3);
        await Failed(1, 1);
        await Failed(1, null);

        // Due retries are those with a retry date on or before the day and fewer than three
        // attempts, earliest date first: -2 days before -1 day; the three-attempt record, the
        // future retry and the one without a date are excluded.
        Assert.Equal(new[] { earlier.Id, later.Id }, (await repository.GetFailedRecordsForRetryAsync(_day)).Select(r => r.Id));
    }
}

public class SubscriptionChangeRequestRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    private Task<SubscriptionChangeRequest> Request(SubscriptionChangeRequestRepository repository, SubscriptionChangeType type,
        SubscriptionChangeStatus status, DateTime? effective = null, DbObjectId? subscription = null)
        => repository.CreateAsync(new SubscriptionChangeRequest
        {
            OwnerMerchantId = _merchant, SubscriptionId = subscription ?? DbObjectId.NewId(), ChangeType = type, Status = status,
            ScheduledEffectiveDateUtc = effective
        });

    [Fact]
    public async Task Stores_change_requests_and_finds_the_pending_ones_due()
    {
        var repository = new SubscriptionChangeRequestRepository(Db, Config);
        var subscription = DbObjectId.NewId();
        var now = DateTime.UtcNow;
        var later = await Request(repository, SubscriptionChangeType.Downgrade, SubscriptionChangeStatus.Pending, now.AddDays(-1), subscription);
        var earlier = await Request(repository, SubscriptionChangeType.Downgrade, SubscriptionChangeStatus.Pending, now.AddDays(-2));
        var future = await Request(repository, SubscriptionChangeType.Downgrade, SubscriptionChangeStatus.Pending, now.AddDays(5), subscription);
        await Request(repository, SubscriptionChangeType.Upgrade, SubscriptionChangeStatus.Completed, now.AddDays(-3), subscription);

        // Pending requests come with the earliest effective date first; the one 5 days ahead and
        // the Completed one are left out.
        Assert.Equal(new[] { earlier.Id, later.Id }, (await repository.GetPendingChangesAsync()).Select(r => r.Id));
        // With a cutoff 6 days ahead, all three Pending requests are due.
        Assert.Equal(3, (await repository.GetPendingChangeRequestsDueAsync(now.AddDays(6))).Count);
        // Only the subscription's Pending requests are listed, while the next call also returns
        // its Completed one.
        Assert.Equal(new[] { later.Id, future.Id }, (await repository.GetPendingBySubscriptionIdAsync(subscription, _merchant)).Select(r => r.Id));
        Assert.Equal(3, (await repository.GetBySubscriptionIdAsync(subscription, _merchant)).Count);

        later.Status = SubscriptionChangeStatus.Cancelled;
        await repository.UpdateAsync(later);
        Assert.Equal(SubscriptionChangeStatus.Cancelled, (await repository.GetByIdAsync(later.Id, _merchant))!.Status);
        await repository.DeleteAsync(later.Id, _merchant);
        Assert.Null(await repository.GetByIdAsync(later.Id, _merchant));
    }

    [Fact]
    public async Task Statistics_count_a_merchants_requests_by_status_and_type()
    {
        var repository = new SubscriptionChangeRequestRepository(Db, Config);
        await Request(repository, SubscriptionChangeType.Upgrade, SubscriptionChangeStatus.Completed);
        await Request(repository, SubscriptionChangeType.Upgrade, SubscriptionChangeStatus.Completed);
        await Request(repository, SubscriptionChangeType.Upgrade, SubscriptionChangeStatus.Failed);
        await Request(repository, SubscriptionChangeType.Downgrade, SubscriptionChangeStatus.Pending);
        await Request(repository, SubscriptionChangeType.Downgrade, SubscriptionChangeStatus.Cancelled);
        // A request of another merchant, built with defaults, must not enter the statistics below.
        await new SubscriptionChangeRequestRepository(Db, Config).CreateAsync(new SubscriptionChangeRequest { OwnerMerchantId = DbObjectId.NewId() });

        var statistics = await repository.GetStatisticsAsync(_merchant);

        // Five requests of this merchant: one Pending, two Completed, one Cancelled and one
        // Failed.
        Assert.Equal((5, 1, 2, 1, 1), (statistics.TotalRequests, statistics.PendingRequests, statistics.CompletedRequests,
            statistics.CancelledRequests, statistics.FailedRequests));
        // Types are counted over every status: three Upgrades, two Downgrades.
        Assert.Equal((3, 2), (statistics.TotalUpgrades, statistics.TotalDowngrades));
    }
}
