/*
 * Tests the product feed repositories against the database: feeds, links between merchants and
 * feeds, products published on a feed, per-product sync records and versioned platform taxonomies.
 * Records are seeded either through a repository's CreateAsync or directly into the Db collections
 * when a test needs set timestamps or counters. The tests then check filtering, ordering, counts
 * and distributions. ProductFeedSyncRepository and ProductChannelSyncRepository use the same
 * ProductFeedSyncs collection, so one test checks that statistics from one cover records finished
 * by the other. The last test reads the raw BSON to match field and index names against DbSchema.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds.Taxonomy;

namespace TorroZo.Data.Platform.Tests.ProductFeeds;

public class ProductFeedRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test filters on its own merchant id.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Defaults to an Active, enabled feed owned by the class merchant. The tests override only the
    /// field they vary.
    /// </summary>
    private Task<ProductFeed> Create(ProductFeedRepository repository, string name, ProductFeedType type,
        ProductFeedStatus status = ProductFeedStatus.Active, bool isActive = true, DbObjectId? merchant = null)
        => repository.CreateAsync(new ProductFeed
        {
            Name = name, FeedType = type, Status = status, IsActive = isActive, OwnerMerchantId = merchant ?? _merchant
        });

    [Fact]
    public async Task Stores_updates_and_deletes_a_feed()
    {
        var repository = new ProductFeedRepository(Db, Config);
        var feed = await Create(repository, "Spring", ProductFeedType.SquaredUp);

        feed.Description = "seasonal";
        await repository.UpdateAsync(feed);

        Assert.Equal("seasonal", (await repository.GetByIdAsync(feed.Id))!.Description);
        // The total channel count includes the single feed created above.
        Assert.Equal(1, await repository.GetTotalChannelsCountAsync());
        Assert.True(await repository.DeleteAsync(feed.Id));
        // The second delete finds nothing and returns false.
        Assert.False(await repository.DeleteAsync(feed.Id));
        Assert.Null(await repository.GetByIdAsync(feed.Id));
    }

    [Fact]
    public async Task Finds_feeds_by_merchant_and_type()
    {
        var repository = new ProductFeedRepository(Db, Config);
        // Beta is created before Alpha, so the name order asserted below cannot come from
        // insertion order.
        await Create(repository, "Beta", ProductFeedType.AdModeler);
        var connexity = await Create(repository, "Alpha", ProductFeedType.Connexity);
        // A feed of another merchant, visible only to the lookup by type.
        await Create(repository, "Gamma", ProductFeedType.Connexity, merchant: DbObjectId.NewId());

        // A merchant's feeds come back sorted by name, and Gamma, owned by another merchant, is
        // left out.
        Assert.Equal(new[] { "Alpha", "Beta" }, (await repository.GetByMerchantAsync(_merchant)).Select(f => f.Name));
        Assert.Equal(connexity.Id, (await repository.GetByMerchantAndTypeAsync(_merchant, ProductFeedType.Connexity))!.Id);
        // Null when the merchant has no feed of the requested type.
        Assert.Null(await repository.GetByMerchantAndTypeAsync(_merchant, ProductFeedType.SquaredUp));
        // The lookup by type spans merchants, so Gamma appears next to Alpha.
        Assert.Equal(new[] { "Alpha", "Gamma" }, (await repository.GetByFeedTypeAsync(ProductFeedType.Connexity)).Select(f => f.Name));
        // "lph" is matched as a substring of the name, scoped to the merchant.
        Assert.Equal(new[] { "Alpha" }, (await repository.SearchChannelsAsync("lph", _merchant)).Select(f => f.Name));
        // A blank term with no merchant filters nothing and returns all three feeds.
        Assert.Equal(3, (await repository.SearchChannelsAsync(" ")).Count);
    }

    [Fact]
    public async Task Counts_feeds_by_type_and_status()
    {
        var repository = new ProductFeedRepository(Db, Config);
        await Create(repository, "A", ProductFeedType.AdModeler);
        await Create(repository, "B", ProductFeedType.AdModeler, ProductFeedStatus.Pending);
        await Create(repository, "C", ProductFeedType.Connexity, ProductFeedStatus.Error);

        var types = await repository.GetFeedTypeDistributionAsync();
        var statuses = await repository.GetChannelStatusDistributionAsync();

        // The type distribution counts only types that have feeds: two of the first type, one of
        // the second, and no key for an unused type.
        Assert.Equal(2, types[ProductFeedType.AdModeler]);
        Assert.Equal(1, types[ProductFeedType.Connexity]);
        Assert.False(types.ContainsKey(ProductFeedType.SquaredUp));
        // Each of the three statuses used has one feed, and no other status appears in the
        // dictionary.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { ProductFeedStatus.Active, ProductFeedStatus.Pending, ProductFeedStatus.Error }.Select(s => statuses[s]));
        Assert.Equal(3, statuses.Count);
    }

    [Fact]
    public async Task Only_active_feeds_with_the_active_status_are_synced_oldest_update_first()
    {
        var repository = new ProductFeedRepository(Db, Config);
        var now = DateTime.UtcNow;
        // Inserted directly so that UpdatedOnUtc keeps the given ages. Two feeds are eligible. The
        // disabled feed and the Pending feed are the oldest, so excluding them cannot be down to
        // age.
        foreach (var (name, status, isActive, updated) in new[]
                 {
                     ("new", ProductFeedStatus.Active, true, now.AddHours(-1)),
                     ("old", ProductFeedStatus.Active, true, now.AddDays(-2)),
                     ("switched off", ProductFeedStatus.Active, false, now.AddDays(-3)),
                     ("pending", ProductFeedStatus.Pending, true, now.AddDays(-3))
                 })
            await Db.ProductFeeds.InsertAsync(new ProductFeed { Name = name, Status = status, IsActive = isActive, UpdatedOnUtc = updated });

        // Sync takes only feeds that are both IsActive and Active, ordered oldest update first:
        // "old" (2 days) before "new" (1 hour).
        Assert.Equal(new[] { "old", "new" }, (await repository.GetChannelsForSyncAsync()).Select(f => f.Name));
        // A cutoff of one day ago keeps only feeds last updated before it, which leaves "old".
        Assert.Equal(new[] { "old" }, (await repository.GetChannelsForSyncAsync(now.AddDays(-1))).Select(f => f.Name));
        // The active listing returns the same two feeds but in the opposite order to the sync
        // listing.
        Assert.Equal(new[] { "new", "old" }, (await repository.GetActiveChannelsAsync()).Select(f => f.Name));
        Assert.Equal(2, await repository.GetActiveChannelsCountAsync());
    }
}

public class MerchantProductFeedRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Inserts links directly so that sync time, product count, charges and creation time can be
    /// set. Status defaults to Linked.
    /// </summary>
    private Task Seed(string name, ProductFeedStatus status = ProductFeedStatus.Linked, DateTime? lastSync = null,
        int synced = 0, decimal charges = 0, DateTime? created = null, ProductFeedType type = ProductFeedType.AdModeler)
        => Db.MerchantProductFeeds.InsertAsync(new MerchantProductFeed
        {
            MerchantId = _merchant, ProductFeedName = name, Status = status, LastSuccessfulSyncUtc = lastSync,
            TotalProductsSynced = synced, CurrentMonthUsageCharges = charges, FeedType = type,
            CreatedOnUtc = created ?? DateTime.UtcNow
        });

    [Fact]
    public async Task Links_a_merchant_to_a_feed()
    {
        var repository = new MerchantProductFeedRepository(Db, Config);
        var feed = DbObjectId.NewId();
        var link = await repository.CreateAsync(new MerchantProductFeed
        {
            MerchantId = _merchant, ProductFeedId = feed, ProductFeedName = "Spring", Status = ProductFeedStatus.Linked
        });

        Assert.Equal(link.Id, (await repository.GetByMerchantAndChannelAsync(_merchant, feed))!.Id);
        // A Linked link counts as an active subscription.
        Assert.Equal(link.Id, Assert.Single(await repository.GetActiveSubscriptionsAsync(_merchant)).Id);
        link.Status = ProductFeedStatus.Inactive;
        await repository.UpdateAsync(link);
        // Setting the link to Inactive removes it from active subscriptions, but the lookup by
        // feed on the next line still finds it.
        Assert.Empty(await repository.GetActiveSubscriptionsAsync(_merchant));
        Assert.Single(await repository.GetByChannelAsync(feed));
        Assert.True(await repository.DeleteAsync(link.Id));
        Assert.Null(await repository.GetByIdAsync(link.Id));
    }

    [Fact]
    public async Task Syncs_linked_feeds_never_synced_or_synced_before_the_cutoff()
    {
        var now = DateTime.UtcNow;
        await Seed("recent", lastSync: now.AddMinutes(-5));
        await Seed("stale", lastSync: now.AddDays(-1));
        // Never synced, so LastSuccessfulSyncUtc stays null.
        await Seed("never");
        await Seed("unlinked", ProductFeedStatus.Inactive);
        var repository = new MerchantProductFeedRepository(Db, Config);

        // Only Linked links are synced. A never-synced link comes first, then the oldest sync:
        // never, stale (1 day), recent (5 minutes). "unlinked" is excluded.
        Assert.Equal(new[] { "never", "stale", "recent" }, (await repository.GetChannelsForSyncAsync()).Select(f => f.ProductFeedName));
        // A cutoff of one hour ago drops "recent", which synced 5 minutes ago.
        Assert.Equal(new[] { "never", "stale" }, (await repository.GetChannelsForSyncAsync(now.AddHours(-1))).Select(f => f.ProductFeedName));
    }

    [Fact]
    public async Task Bills_linked_feeds_that_synced_products_and_sums_the_usage_charges()
    {
        var now = DateTime.UtcNow;
        await Seed("billed", synced: 3, charges: 2.50m, created: now.AddDays(-10));
        await Seed("empty", charges: 4.00m, created: now.AddDays(-1));
        await Seed("unlinked", ProductFeedStatus.Inactive, synced: 5, charges: 1.25m, created: now.AddDays(-40));
        var repository = new MerchantProductFeedRepository(Db, Config);

        // Billing takes Linked links that synced at least one product. "empty" synced none and
        // "unlinked" is Inactive, which leaves "billed".
        Assert.Equal("billed", Assert.Single(await repository.GetChannelsForBillingAsync(now)).ProductFeedName);
        // The charge total ignores status: 2.50 + 4.00 + 1.25 = 7.75.
        Assert.Equal(7.75m, await repository.GetTotalUsageChargesAsync(_merchant));
        // A from-date of 30 days ago drops "unlinked", created 40 days ago: 2.50 + 4.00 = 6.50.
        Assert.Equal(6.50m, await repository.GetTotalUsageChargesAsync(_merchant, now.AddDays(-30)));
        // A to-date of 5 days ago keeps only links created before it, "billed" (10 days) and
        // "unlinked" (40 days): 2.50 + 1.25 = 3.75.
        Assert.Equal(3.75m, await repository.GetTotalUsageChargesAsync(_merchant, toDate: now.AddDays(-5)));
        // A merchant with no links totals 0, not null.
        Assert.Equal(0m, await repository.GetTotalUsageChargesAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task Counts_a_merchants_feeds_by_type()
    {
        await Seed("a", type: ProductFeedType.Connexity);
        await Seed("b", type: ProductFeedType.Connexity);
        await Seed("c", type: ProductFeedType.SquaredUp);
        var repository = new MerchantProductFeedRepository(Db, Config);

        var distribution = await repository.GetMerchantChannelDistributionAsync(_merchant);

        Assert.Equal(2, distribution[ProductFeedType.Connexity]);
        Assert.Equal(1, distribution[ProductFeedType.SquaredUp]);
        // Only the two types the merchant uses appear as keys.
        Assert.Equal(2, distribution.Count);
    }
}

public class ProductFeedProductRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _feed = DbObjectId.NewId();

    /// <summary>
    /// Sets the SKU to the upper-cased name, so a search can find a product by its SKU text.
    /// </summary>
    private Task<ProductFeedProduct> Create(ProductFeedProductRepository repository, string name,
        ProductFeedProductStatus status = ProductFeedProductStatus.Active, DbObjectId? feed = null)
        => repository.CreateAsync(new ProductFeedProduct
        {
            OwnerMerchantId = _merchant, ProductFeedId = feed ?? _feed, ProductId = DbObjectId.NewId(),
            ProductName = name, ProductSku = name.ToUpperInvariant(), Status = status
        });

    [Fact]
    public async Task Publishes_a_product_on_a_feed_and_changes_its_status()
    {
        var repository = new ProductFeedProductRepository(Db, Config);
        var product = await Create(repository, "lamp", ProductFeedProductStatus.Created);

        Assert.Equal(product.Id, (await repository.GetByChannelAndProductAsync(_feed, product.ProductId))!.Id);
        // A product in Created status does not count as active on the feed.
        Assert.Empty(await repository.GetActiveProductsByChannelAsync(_feed));
        // One id exists and one is new, so the bulk update reports 1 matched product.
        Assert.Equal(1, await repository.BulkUpdateStatusAsync(new List<DbObjectId> { product.Id, DbObjectId.NewId() }, ProductFeedProductStatus.Active));
        var active = Assert.Single(await repository.GetActiveProductsByChannelAsync(_feed));
        // The status change stamps LastStatusChangeUtc.
        Assert.NotNull(active.LastStatusChangeUtc);
        Assert.True(await repository.DeleteAsync(product.Id));
        Assert.Null(await repository.GetByIdAsync(product.Id));
    }

    [Fact]
    public async Task Lists_a_feeds_products_by_status()
    {
        var repository = new ProductFeedProductRepository(Db, Config);
        var other = DbObjectId.NewId();
        // Seeds chair (Active), table (Created) and stool (Error) on the class feed, and bench
        // (Created) on another feed.
        await Create(repository, "chair");
        await Create(repository, "table", ProductFeedProductStatus.Created);
        await Create(repository, "stool", ProductFeedProductStatus.Error);
        await Create(repository, "bench", ProductFeedProductStatus.Created, other);

        var distribution = await repository.GetStatusDistributionAsync(_feed);

        // Three products belong to the class feed; bench is on the other feed.
        Assert.Equal(3, (await repository.GetByChannelAsync(_feed)).Count);
        // The status lookup spans feeds: table and bench are both Created.
        Assert.Equal(2, (await repository.GetByStatusAsync(ProductFeedProductStatus.Created)).Count);
        // Pending publish means Created status. Scoped to the feed it gives table; unscoped it
        // also gives bench.
        Assert.Equal(new[] { "table" }, (await repository.GetPendingPublishAsync(_feed)).Select(p => p.ProductName));
        Assert.Equal(new[] { "table", "bench" }, (await repository.GetPendingPublishAsync()).Select(p => p.ProductName));
        Assert.Equal(1, await repository.GetActiveProductCountAsync(_feed));
        Assert.Equal(new[] { 1, 1, 1 }, new[] { ProductFeedProductStatus.Active, ProductFeedProductStatus.Created, ProductFeedProductStatus.Error }.Select(s => distribution[s]));
        // The upper-case term "STO" matches stool, whose SKU is STOOL, and no other product.
        Assert.Equal(new[] { "stool" }, (await repository.SearchAsync("STO", _merchant, _feed)).Select(p => p.ProductName));
        // Of the merchant's four products, only chair comes back for this feed type, and it is the
        // only Active one.
        Assert.Equal(new[] { "chair" }, (await repository.GetProductsByMerchantAsync(_merchant, ProductFeedType.AdModeler)).Select(p => p.ProductName));
        // Reports the number removed: the three on the class feed, with bench left alone.
        Assert.Equal(3, await repository.DeleteByChannelAsync(_feed));
    }

    [Fact]
    public async Task Sync_history_is_empty_for_an_unknown_product_and_falls_in_the_window()
    {
        var repository = new ProductFeedProductRepository(Db, Config);
        var product = await Create(repository, "lamp");
        // A fixed start time, so the window bounds checked below do not depend on when the test
        // runs.
        var from = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        var history = await repository.GetSyncHistoryAsync(product.Id, ProductFeedType.AdModeler, from, from.AddHours(2));

        // An unknown product has no history.
        Assert.Empty(await repository.GetSyncHistoryAsync(DbObjectId.NewId(), ProductFeedType.AdModeler, from, from.AddHours(2)));
        // The number of entries is only bounded, not fixed.
        Assert.InRange(history.Count, 5, 19);
        // Every entry's last attempt falls inside the requested two-hour window, and every entry
        // carries the product's merchant.
        Assert.All(history, s => Assert.InRange(s.LastSyncAttemptUtc!.Value, from, from.AddHours(2)));
        Assert.All(history, s => Assert.Equal(_merchant, s.MerchantId));
        // Entries come back newest attempt first.
        Assert.Equal(history.OrderByDescending(s => s.LastSyncAttemptUtc), history);
    }
}

public class ProductFeedSyncRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Inserts sync records directly so that failure counts and all three timestamps take the given
    /// values. Merchant defaults to the class merchant.
    /// </summary>
    private Task Seed(ProductSyncStatus status, int failures = 0, DateTime? attempted = null, DateTime? created = null,
        DbObjectId? merchant = null, DateTime? updated = null)
        => Db.ProductFeedSyncs.InsertAsync(new ProductFeedSync
        {
            MerchantId = merchant ?? _merchant, ProductId = DbObjectId.NewId(), SyncStatus = status,
            ConsecutiveFailureCount = failures, LastSyncAttemptUtc = attempted,
            CreatedOnUtc = created ?? DateTime.UtcNow, UpdatedOnUtc = updated ?? DateTime.UtcNow
        });

    [Fact]
    public async Task Tracks_a_products_sync_on_a_feed_through_failure_and_success()
    {
        var repository = new ProductFeedSyncRepository(Db, Config);
        var product = DbObjectId.NewId();
        var feed = DbObjectId.NewId();
        var sync = await repository.CreateAsync(new ProductFeedSync { MerchantId = _merchant, ProductId = product, ProductFeedId = feed });

        // Each failed status update adds one to ConsecutiveFailureCount and appends its message to
        // SyncErrors.
        await repository.UpdateSyncStatusAsync(sync.Id, ProductSyncStatus.Failed, "timeout");
        await repository.UpdateSyncStatusAsync(sync.Id, ProductSyncStatus.Failed, "refused");
        var failed = (await repository.GetByProductAndChannelAsync(product, feed))!;
        // A success resets the failure count to 0, clears SyncErrors, stores the external product
        // id and records the duration.
        await repository.RecordSuccessfulSyncAsync(sync.Id, "ext-1", syncDurationMs: 250);
        var done = (await repository.GetByIdAsync(sync.Id))!;

        Assert.Equal(2, failed.ConsecutiveFailureCount);
        // Errors are kept in the order they happened.
        Assert.Equal(new[] { "timeout", "refused" }, failed.SyncErrors.Select(e => e.ErrorMessage));
        Assert.Equal(ProductSyncStatus.Success, done.SyncStatus);
        Assert.Equal(0, done.ConsecutiveFailureCount);
        Assert.Empty(done.SyncErrors);
        Assert.Equal("ext-1", done.ExternalProductId);
        // The average over the single success equals its 250 ms duration.
        Assert.Equal(250, await repository.GetAverageSyncTimeAsync(_merchant));
        Assert.Single(await repository.GetByProductAsync(product));
        Assert.True(await repository.DeleteAsync(sync.Id));
        Assert.Empty(await repository.GetByChannelAsync(feed));
    }

    [Fact]
    public async Task Lists_failed_pending_and_retryable_syncs()
    {
        var now = DateTime.UtcNow;
        // Failures with counts 1, 2 and 3 and attempt ages of 1, 2 and 3 hours, one recent
        // failure, one failure of another merchant, and two Pending records created 1 and 9
        // minutes ago.
        await Seed(ProductSyncStatus.Failed, 1, now.AddHours(-1));
        await Seed(ProductSyncStatus.Failed, 2, now.AddHours(-2));
        await Seed(ProductSyncStatus.Failed, 3, now.AddHours(-3));
        await Seed(ProductSyncStatus.Failed, 1, now.AddMinutes(-10));
        await Seed(ProductSyncStatus.Failed, 1, now.AddHours(-1), merchant: DbObjectId.NewId());
        await Seed(ProductSyncStatus.Pending, created: now.AddMinutes(-1));
        await Seed(ProductSyncStatus.Pending, created: now.AddMinutes(-9));
        var repository = new ProductFeedSyncRepository(Db, Config);

        var retry = await repository.GetSyncsRequiringRetryAsync();
        var pending = await repository.GetPendingSyncsAsync(_merchant);

        // Without a merchant the failed list spans merchants: 4 + 1 = 5.
        Assert.Equal(5, (await repository.GetFailedSyncsAsync()).Count);
        Assert.Equal(4, (await repository.GetFailedSyncsAsync(_merchant)).Count);
        // The record with 3 failures and the one attempted 10 minutes ago are left out. The
        // remaining failures have counts 2, 1 and 1, and one of them belongs to the other
        // merchant.
        Assert.Equal(new[] { 2, 1, 1 }, retry.Select(s => s.ConsecutiveFailureCount));
        Assert.True(retry.All(s => s.LastSyncAttemptUtc < now.AddMinutes(-30)));
        // Pending syncs come back oldest created first: 9 minutes before 1 minute.
        Assert.True(pending[0].CreatedOnUtc < pending[1].CreatedOnUtc);
        Assert.Empty(await repository.GetPendingSyncsAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task Batches_statuses_and_rates()
    {
        var repository = new ProductFeedSyncRepository(Db, Config);
        // CreateBatchAsync returns the created records with their ids, which the bulk update below
        // relies on.
        var syncs = await repository.CreateBatchAsync(Enumerable.Range(0, 4)
            .Select(_ => new ProductFeedSync { MerchantId = _merchant, LastSyncAttemptUtc = DateTime.UtcNow }).ToList());

        // Three of the four ids exist, so the bulk update reports 3.
        var updated = await repository.BulkUpdateStatusAsync(new List<DbObjectId> { syncs[0].Id, syncs[1].Id, syncs[2].Id, DbObjectId.NewId() }, ProductSyncStatus.Success);
        await repository.UpdateSyncStatusAsync(syncs[3].Id, ProductSyncStatus.Failed);
        var distribution = await repository.GetSyncStatusDistributionAsync(_merchant);

        Assert.Equal(3, updated);
        Assert.Equal(4, await repository.GetTotalSyncCountAsync(_merchant));
        Assert.Equal(3, distribution[ProductSyncStatus.Success]);
        Assert.Equal(1, distribution[ProductSyncStatus.Failed]);
        // The success rate is a percentage: 3 successes out of 4 syncs is 75.
        Assert.Equal(75, await repository.GetSyncSuccessRateAsync(_merchant));
        // A merchant with no syncs gets a rate of 0.
        Assert.Equal(0, await repository.GetSyncSuccessRateAsync(DbObjectId.NewId()));
        // An empty batch gives an empty list.
        Assert.Empty(await repository.CreateBatchAsync(new List<ProductFeedSync>()));
    }

    [Fact]
    public async Task Bills_successful_syncs_in_the_window_and_finds_stale_ones()
    {
        var repository = new ProductFeedSyncRepository(Db, Config);
        var now = DateTime.UtcNow;
        // Only this record is both Success and last successful inside the seven-day billing
        // window.
        var inside = await repository.CreateAsync(new ProductFeedSync { MerchantId = _merchant, SyncStatus = ProductSyncStatus.Success, LastSuccessfulSyncUtc = now.AddDays(-2) });
        // Successful, but 20 days ago, outside the window.
        await repository.CreateAsync(new ProductFeedSync { MerchantId = _merchant, SyncStatus = ProductSyncStatus.Success, LastSuccessfulSyncUtc = now.AddDays(-20) });
        // Inside the window but Failed, so not billed.
        await repository.CreateAsync(new ProductFeedSync { MerchantId = _merchant, SyncStatus = ProductSyncStatus.Failed, LastSuccessfulSyncUtc = now.AddDays(-2) });
        // A Pending record last updated 3 days ago, which should be the only one stale after one
        // day.
        await Seed(ProductSyncStatus.Pending, updated: now.AddDays(-3));

        Assert.Equal(inside.Id, Assert.Single(await repository.GetSyncsForBillingAsync(_merchant, now.AddDays(-7), now)).Id);
        Assert.Single(await repository.GetStalesyncsAsync(TimeSpan.FromDays(1)));
    }
}

public class ProductChannelSyncRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Tracks_a_products_sync_on_a_channel()
    {
        var repository = new ProductChannelSyncRepository(Db, Config);
        var product = DbObjectId.NewId();
        var channel = DbObjectId.NewId();
        // CreateAsync here has a nullable result, hence the null-forgiving operator.
        var sync = (await repository.CreateAsync(new ProductFeedSync
        {
            MerchantId = _merchant, ProductId = product, ProductFeedId = channel, SyncStatus = ProductSyncStatus.Pending
        }))!;

        sync.SyncStatus = ProductSyncStatus.Synced;
        await repository.UpdateAsync(sync);

        Assert.Equal(sync.Id, (await repository.GetByProductAndChannelAsync(product, channel))!.Id);
        Assert.Single(await repository.GetBySyncStatusAsync(ProductSyncStatus.Synced));
        // The record is no longer Pending after the update, so the merchant has no pending syncs.
        Assert.Empty(await repository.GetPendingSyncsAsync(_merchant));
        Assert.True(await repository.DeleteAsync(sync.Id));
        Assert.Null(await repository.GetByIdAsync(sync.Id));
    }

    [Fact]
    public async Task Retries_failed_syncs_under_three_attempts_and_finds_stale_pending_ones()
    {
        var repository = new ProductChannelSyncRepository(Db, Config);
        // For the class merchant: a Failed sync with 2 attempts, a Failed sync with 3 attempts,
        // and a Pending sync.
        foreach (var (status, attempts) in new[] { (ProductSyncStatus.Failed, 2), (ProductSyncStatus.Failed, 3), (ProductSyncStatus.Pending, 0) })
            await repository.CreateAsync(new ProductFeedSync { MerchantId = _merchant, SyncStatus = status, SyncAttemptCount = attempts });
        // Two records with no merchant, both last updated 2 hours ago.
        await Db.ProductFeedSyncs.InsertAsync(new ProductFeedSync { SyncStatus = ProductSyncStatus.Pending, UpdatedOnUtc = DateTime.UtcNow.AddHours(-2) });
        await Db.ProductFeedSyncs.InsertAsync(new ProductFeedSync { SyncStatus = ProductSyncStatus.Failed, UpdatedOnUtc = DateTime.UtcNow.AddHours(-2) });

        // Retry keeps Failed syncs with fewer than 3 attempts. The predicate narrows to the class
        // merchant, because the ownerless Failed record can also qualify.
        Assert.Equal(2, Assert.Single(await repository.GetSyncsRequiringRetryAsync(), s => s.MerchantId == _merchant).SyncAttemptCount);
        // Both Failed syncs of the merchant are listed, whatever their attempt count.
        Assert.Equal(2, (await repository.GetFailedSyncsAsync(_merchant)).Count);
        // After one hour only the Pending record counts as stale, although the Failed record is
        // just as old.
        Assert.Equal(ProductSyncStatus.Pending, Assert.Single(await repository.GetStalesyncsAsync(TimeSpan.FromHours(1))).SyncStatus);
    }

    [Fact]
    public async Task Counts_syncs_finished_by_the_other_sync_repository_as_successes()
    {
        var repository = new ProductChannelSyncRepository(Db, Config);
        var feedSyncs = new ProductFeedSyncRepository(Db, Config);
        var first = await feedSyncs.CreateAsync(new ProductFeedSync { MerchantId = _merchant });
        await feedSyncs.CreateAsync(new ProductFeedSync { MerchantId = _merchant, SyncStatus = ProductSyncStatus.Failed });
        // Completed through the other repository, with a duration of 1500 ms.
        await feedSyncs.RecordSuccessfulSyncAsync(first.Id, "ext-1", syncDurationMs: 1500);

        // One success out of two syncs is a rate of 50.
        Assert.Equal(50, await repository.GetSyncSuccessRateAsync(_merchant));
        // The same 1500 ms duration is reported here as 1.5, whereas ProductFeedSyncRepository
        // reported 250 for 250 ms.
        Assert.Equal(1.5, await repository.GetAverageSyncTimeAsync(_merchant));
        // Both syncs were created within the last minute, so both count.
        Assert.Equal(2, await repository.GetTotalSyncCountAsync(_merchant, DateTime.UtcNow.AddMinutes(-1)));
    }
}

public class PlatformTaxonomyRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// The repository needs a logger; the null logger discards its output.
    /// </summary>
    private PlatformTaxonomyRepository NewRepository()
        => new(Db, Config, NullLogger<PlatformTaxonomyRepository>.Instance);

    /// <summary>
    /// Builds a taxonomy with a root category and a leaf child. The child carries a parent id, a
    /// level, a required attribute and platform-specific data, so that nested fields can be checked
    /// after the taxonomy is read back.
    /// </summary>
    private static ProductFeedPlatformTaxonomy Taxonomy(string version, DateTime updated, ProductFeedType platform = ProductFeedType.AdModeler)
        => new()
        {
            Platform = platform, TaxonomyVersion = version, LastUpdatedUtc = updated,
            Categories =
            {
                new ProductFeedPlatformCategory { CategoryId = "1", CategoryName = "Home", CategoryPath = "Home" },
                new ProductFeedPlatformCategory
                {
                    CategoryId = "2", CategoryName = "Lamps", CategoryPath = "Home > Lamps", ParentCategoryId = "1",
                    Level = 1, IsLeafCategory = true, RequiredAttributes = { "colour" },
                    PlatformSpecificData = new Dictionary<string, object> { ["code"] = "L-2" }
                }
            }
        };

    [Fact]
    public async Task Saves_a_taxonomy_and_returns_the_latest()
    {
        var repository = NewRepository();
        var updated = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        await repository.SaveTaxonomyAsync(Taxonomy("v1", updated));

        var latest = (await repository.GetLatestTaxonomyAsync(ProductFeedType.AdModeler))!;

        Assert.Equal("v1", latest.TaxonomyVersion);
        Assert.Equal(updated, latest.LastUpdatedUtc);
        var lamps = latest.Categories[1];
        // The nested category fields survive the save and load unchanged.
        Assert.Equal(("1", 1, true), (lamps.ParentCategoryId, lamps.Level, lamps.IsLeafCategory));
        Assert.Equal(new[] { "colour" }, lamps.RequiredAttributes);
        Assert.Equal("L-2", lamps.PlatformSpecificData["code"]);
        // A platform with no saved taxonomy gives null.
        Assert.Null(await repository.GetLatestTaxonomyAsync(ProductFeedType.Connexity));
    }

    [Fact]
    public async Task Keeps_each_version_in_the_history_newest_first()
    {
        var repository = NewRepository();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Versions are saved out of date order, and v2 is saved twice with a later date. The v9
        // record belongs to another platform.
        await repository.SaveTaxonomyAsync(Taxonomy("v1", start));
        await repository.SaveTaxonomyAsync(Taxonomy("v3", start.AddDays(2)));
        await repository.SaveTaxonomyAsync(Taxonomy("v2", start.AddDays(1)));
        await repository.SaveTaxonomyAsync(Taxonomy("v2", start.AddDays(5)));
        await repository.SaveTaxonomyAsync(Taxonomy("v9", start.AddDays(9), ProductFeedType.SquaredUp));

        var history = await repository.GetTaxonomyHistoryAsync(ProductFeedType.AdModeler);

        // History is newest LastUpdatedUtc first: v2 (day 5), v3 (day 2), v1 (day 0). v2 appears
        // once, so saving the same version again replaces it instead of adding an entry.
        Assert.Equal(new[] { "v2", "v3", "v1" }, history.Select(t => t.TaxonomyVersion));
        Assert.Equal("v2", (await repository.GetLatestTaxonomyAsync(ProductFeedType.AdModeler))!.TaxonomyVersion);
        // The second argument caps the history at the newest two.
        Assert.Equal(new[] { "v2", "v3" }, (await repository.GetTaxonomyHistoryAsync(ProductFeedType.AdModeler, 2)).Select(t => t.TaxonomyVersion));
    }

    [Fact]
    public async Task Stores_taxonomies_under_the_schemas_collection_fields_and_indexes()
    {
        await NewRepository().SaveTaxonomyAsync(Taxonomy("v1", DateTime.UtcNow));
        // Reads the collection named by DbSchema as raw BSON, so the checks see the stored field
        // names and not the mapped properties.
        var collection = Db.GetDatabase().GetCollection<BsonDocument>(DbSchema.PlatformTaxonomies.Name);

        var stored = Assert.Single(await collection.Find(new BsonDocument()).ToListAsync());
        var indexes = (await (await collection.Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString);

        // Every schema field must be stored, including CategoryStats and SearchKeywords, which the
        // taxonomy built above never sets.
        foreach (var field in new[] { DbSchema.PlatformTaxonomies.Fields.Platform, DbSchema.PlatformTaxonomies.Fields.TaxonomyVersion,
                     DbSchema.PlatformTaxonomies.Fields.LastUpdatedUtc, DbSchema.PlatformTaxonomies.Fields.Categories,
                     DbSchema.PlatformTaxonomies.Fields.CategoryStats, DbSchema.PlatformTaxonomies.Fields.SearchKeywords })
            Assert.True(stored.Contains(field), field);
        // Each of the four schema index names must exist on the collection. Other indexes, such as
        // the default _id index, may also be present.
        Assert.Superset(new HashSet<string>
        {
            DbSchema.PlatformTaxonomies.Indexes.PlatformIndex, DbSchema.PlatformTaxonomies.Indexes.PlatformVersionIndex,
            DbSchema.PlatformTaxonomies.Indexes.SearchKeywordsIndex, DbSchema.PlatformTaxonomies.Indexes.LastUpdatedIndex
        }, indexes.ToHashSet());
    }
}
