/*
 * Integration tests run the OmniChannel repositories for stock allocations, sales channels,
 * shipping providers and merchant shipping providers. They also run the Biz OmniChannel variants,
 * aliased as BizOmni, which work on the same entities and collections. Per-class helpers create
 * entities with chosen quantities, rates, flags and owners, so each assertion can be traced to a
 * sum, count or filter over known values. Several repositories report a bad argument, such as an
 * empty id or lists of unequal length, by throwing InvalidOperationException with an
 * ArgumentException inside. The last class also checks that concurrent reserve and release calls
 * keep the reserved quantity equal to the number of successful calls.
 */
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.OmniChannel;
using BizOmni = TorroZo.Data.Platform.Biz.OmniChannel;

namespace TorroZo.Data.Platform.Tests.OmniChannel;

public class SalesChannelStockAllocationRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _product = DbObjectId.NewId();

    /// <summary>
    /// An expression-bodied property, so each access builds a new repository over the same Db and
    /// Config; the tests copy it into a local once.
    /// </summary>
    private SalesChannelStockAllocationRepository Repository => new(Db, Config);

    /// <summary>
    /// Each allocation gets a fresh sales channel id; merchant and product default to the class's
    /// own ids, and Alerts holds exactly the strings passed in.
    /// </summary>
    private Task<SalesChannelStockAllocation> Create(decimal allocation, decimal current, decimal threshold = 0m,
        decimal percentage = 0m, DbObjectId? merchant = null, DbObjectId? product = null,
        StockAllocationStrategy strategy = StockAllocationStrategy.FixedQuantity,
        SalesChannelFulfillmentType fulfillment = SalesChannelFulfillmentType.Merchant,
        bool alertsEnabled = false, params string[] alerts)
        => Repository.CreateAsync(new SalesChannelStockAllocation
        {
            MerchantId = merchant ?? _merchant, ProductId = product ?? _product, SalesChannelId = DbObjectId.NewId(),
            AllocationQuantity = allocation, CurrentAllocatedQuantity = current, MinimumStockThreshold = threshold,
            AllocationPercentage = percentage, AllocationStrategy = strategy, FulfillmentType = fulfillment,
            AlertsEnabled = alertsEnabled, Alerts = alerts.ToList()
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_an_allocation()
    {
        var repository = Repository;
        var created = await repository.CreateAsync(new SalesChannelStockAllocation
        {
            MerchantId = _merchant, ProductId = _product, SalesChannelName = "Web", Status = EntityStatus.Pending
        });

        Assert.False(created.Id.IsNullOrEmpty());
        // The allocation was created as Pending but reads back Active, so creation sets the
        // status.
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(created.Id))!.Status);
        created.AllocationQuantity = 12m;
        await repository.UpdateAsync(created);
        Assert.Equal(12m, Assert.Single(await repository.GetByProductAsync(_product)).AllocationQuantity);
        Assert.Equal(["Web"], (await repository.GetAllocationsGroupedByChannelAsync(_merchant)).Keys);
        Assert.True(await repository.DeleteAsync(created.Id));
        // A second delete of the same id returns false instead of throwing.
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
        Assert.Empty(await repository.GetAllAsync());
        // An empty id is rejected, and the ArgumentException arrives wrapped in an
        // InvalidOperationException.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.DeleteAsync(DbObjectId.Empty));
        Assert.IsType<ArgumentException>(empty.InnerException);
    }

    [Fact]
    public async Task Allocated_totals_the_current_quantities_and_available_the_allocations()
    {
        var repository = Repository;
        // Worked sums for _product: allocated adds the current quantities, 40 + 10 + 25 = 75, or
        // 40 + 10 = 50 for _merchant. Available adds the allocation quantities, 100 + 50 + 30 =
        // 180, or 150 for _merchant. The 70/70 row has another product and is never counted.
        await Create(100m, 40m);
        await Create(50m, 10m);
        await Create(30m, 25m, merchant: DbObjectId.NewId());
        await Create(70m, 70m, product: DbObjectId.NewId());

        Assert.Equal(75m, await repository.GetTotalAllocatedQuantityAsync(_product));
        Assert.Equal(50m, await repository.GetTotalAllocatedQuantityAsync(_product, _merchant));
        Assert.Equal(180m, await repository.GetTotalAvailableQuantityAsync(_product));
        Assert.Equal(150m, await repository.GetTotalAvailableQuantityAsync(_product, _merchant));
        Assert.Equal(0m, await repository.GetTotalAllocatedQuantityAsync(DbObjectId.NewId()));
        // Unlike delete or statistics, an empty product id here yields 0 rather than an exception.
        Assert.Equal(0m, await repository.GetTotalAvailableQuantityAsync(DbObjectId.Empty));
    }

    [Fact]
    public async Task Low_stock_is_at_or_under_the_threshold_or_holding_alerts_that_are_enabled()
    {
        var repository = Repository;
        // atThreshold is low because its current 5 is at the threshold of 5, and under is low at
        // 1. alerted has current 10, above the threshold, but its alerts are enabled and it holds
        // one alert. Enabled alerts with no entries, or alerts that are disabled, do not make a
        // row low.
        var atThreshold = await Create(20m, 5m, threshold: 5m, percentage: 10m);
        var alerted = await Create(20m, 10m, threshold: 5m, percentage: 30m, alertsEnabled: true, alerts: ["low"]);
        var under = await Create(20m, 1m, threshold: 5m, percentage: 30m);
        await Create(20m, 10m, threshold: 5m, alertsEnabled: true);              // enabled, no alerts
        await Create(20m, 10m, threshold: 5m, alertsEnabled: false, alerts: ["low"]); // alerts, disabled
        // This other merchant's row (0, under 5) joins the three rows above only when no merchant
        // is given, making 4.
        await Create(20m, 0m, threshold: 5m, merchant: DbObjectId.NewId());

        var low = await repository.GetLowStockAllocationsAsync(_merchant);
        // The expected order is under, alerted, atThreshold, the reverse of creation order.
        Assert.Equal([under.Id, alerted.Id, atThreshold.Id], low.Select(a => a.Id));
        Assert.Equal(4, (await repository.GetLowStockAllocationsAsync()).Count);
        // The lowStockOnly filter of GetAllocationsAsync applies only the threshold test:
        // atThreshold and under make 2, and alerted, with current 10, is left out.
        Assert.Equal(2, (await repository.GetAllocationsAsync(merchantId: _merchant, lowStockOnly: true)).Count);
    }

    [Fact]
    public async Task Statistics_count_a_merchants_allocations_by_strategy_and_fulfillment_type()
    {
        var repository = Repository;
        // For _merchant: allocated is 2 + 15 + 20 = 37 and available is 10 + 20 + 30 = 60. Low
        // stock is 1, since only the first row is at its threshold (2 at 2). The Dynamic row
        // belongs to another merchant and is absent from the strategy counts.
        await Create(10m, 2m, threshold: 2m, strategy: StockAllocationStrategy.Percentage, fulfillment: SalesChannelFulfillmentType.Marketplace);
        await Create(20m, 15m, threshold: 2m, strategy: StockAllocationStrategy.Percentage);
        await Create(30m, 20m, strategy: StockAllocationStrategy.Priority);
        await Create(99m, 0m, merchant: DbObjectId.NewId(), strategy: StockAllocationStrategy.Dynamic);

        var statistics = await repository.GetAllocationStatisticsAsync(_merchant);
        Assert.Equal((3, 37m, 60m, 1), (statistics.TotalAllocations, statistics.TotalAllocatedQuantity,
            statistics.TotalAvailableQuantity, statistics.LowStockCount));
        Assert.Equal(new Dictionary<StockAllocationStrategy, int> { [StockAllocationStrategy.Percentage] = 2, [StockAllocationStrategy.Priority] = 1 },
            statistics.AllocationsByStrategy);
        Assert.Equal(new Dictionary<SalesChannelFulfillmentType, int> { [SalesChannelFulfillmentType.Marketplace] = 1, [SalesChannelFulfillmentType.Merchant] = 2 },
            statistics.AllocationsByFulfillmentType);
        Assert.Equal(2, (await repository.GetByAllocationStrategyAsync(StockAllocationStrategy.Percentage, _merchant)).Count);
        // Without a merchant argument, the fulfillment query still finds only the one Marketplace
        // row.
        Assert.Single(await repository.GetByFulfillmentTypeAsync(SalesChannelFulfillmentType.Marketplace));

        // A merchant with no allocations gets statistics with zero totals; only an empty merchant
        // id throws.
        Assert.Equal(0, (await repository.GetAllocationStatisticsAsync(DbObjectId.NewId())).TotalAllocations);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetAllocationStatisticsAsync(DbObjectId.Empty));
        Assert.IsType<ArgumentException>(empty.InnerException);
    }

    [Fact]
    public async Task Restocking_refills_only_auto_restock_allocations_at_or_under_their_threshold()
    {
        var repository = Repository;
        // due sits at 3, under its restock threshold of 5; full sits at 6, above it. Both restock
        // with a quantity of 100.
        var due = await repository.CreateAsync(new SalesChannelStockAllocation
        {
            MerchantId = _merchant, CurrentAllocatedQuantity = 3m, AutoRestockEnabled = true, AutoRestockThreshold = 5m, AutoRestockQuantity = 100m
        });
        var full = await repository.CreateAsync(new SalesChannelStockAllocation
        {
            MerchantId = _merchant, CurrentAllocatedQuantity = 6m, AutoRestockEnabled = true, AutoRestockThreshold = 5m, AutoRestockQuantity = 100m
        });

        // The batch includes an id that was never stored and still reports success.
        Assert.True(await repository.BulkProcessRestockingAsync([due.Id, full.Id, DbObjectId.NewId()]));
        var restocked = (await repository.GetByIdAsync(due.Id))!;
        // Restocking sets both quantities to the restock quantity of 100 rather than adding to the
        // current 3, which would give 103.
        Assert.Equal((100m, 100m), (restocked.AllocationQuantity, restocked.CurrentAllocatedQuantity));
        Assert.NotNull(restocked.LastRestockUtc);
        Assert.Equal(6m, (await repository.GetByIdAsync(full.Id))!.CurrentAllocatedQuantity);
        // One id with two quantities is a length mismatch, rejected as a wrapped
        // ArgumentException.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(
            () => repository.BulkUpdateAllocationQuantitiesAsync([due.Id], [1m, 2m]));
        Assert.IsType<ArgumentException>(mismatch.InnerException);
    }
}

public class EnhancedSalesChannelRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    private EnhancedSalesChannelRepository Repository => new(Db, Config);

    private Task<SalesChannel> Create(string name, SalesChannelType type, decimal revenue, int orders = 0,
        bool active = true, DbObjectId? merchant = null)
        => Repository.CreateAsync(new SalesChannel
        {
            OwnerMerchantId = merchant ?? _merchant, Name = name, ChannelType = type, TotalRevenue = revenue,
            TotalOrders = orders, IsActive = active
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_channel()
    {
        var repository = Repository;
        var created = await Create("Store", SalesChannelType.OnlineStore, 0m);

        // The helper sets no status, yet the channel reads back Active.
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(created.Id))!.Status);
        created.MarketplacePlatform = ProductFeedType.Connexity;
        await repository.UpdateAsync(created);
        Assert.Equal(created.Id, Assert.Single(await repository.GetByMarketplacePlatformAsync(ProductFeedType.Connexity)).Id);
        Assert.Equal(created.Id, Assert.Single(await repository.GetByTypeAsync(SalesChannelType.OnlineStore)).Id);
        Assert.Equal(1, await repository.GetChannelsCountByMerchantAsync(_merchant));
        Assert.True(await repository.DeleteAsync(created.Id));
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
    }

    [Fact]
    public async Task Lists_channels_by_owner_type_activity_and_minimums_sorted_and_paged()
    {
        var repository = Repository;
        // Channels: a (online store, revenue 100, 10 orders), b (marketplace, 300, 30), c
        // (marketplace, 200, 9, inactive) and d (marketplace, 900, 90, another merchant).
        await Create("a", SalesChannelType.OnlineStore, 100m, orders: 10);
        await Create("b", SalesChannelType.Marketplace, 300m, orders: 30);
        await Create("c", SalesChannelType.Marketplace, 200m, orders: 9, active: false);
        await Create("d", SalesChannelType.Marketplace, 900m, orders: 90, merchant: DbObjectId.NewId());

        // Passes null for the unnamed filters of GetChannelsAsync and returns only the names; the
        // defaults give page 1 of size 50.
        async Task<IEnumerable<string?>> Names(DbObjectId? owner = null, SalesChannelType? type = null, bool? active = null,
            decimal? minRevenue = null, int? minOrders = null, int page = 1, int pageSize = 50, string? sortBy = null, string? direction = null)
            => (await repository.GetChannelsAsync(owner, type, null, active, null, null, minRevenue, minOrders, page, pageSize, sortBy, direction))
                .Select(c => c.Name);

        Assert.Equal(["a", "b", "c"], await Names(_merchant, sortBy: "Name"));
        // Sort keys and directions are accepted in any case.
        Assert.Equal(["c", "b"], await Names(_merchant, SalesChannelType.Marketplace, sortBy: "name", direction: "DESC"));
        Assert.Equal(["b", "a"], await Names(_merchant, active: true, sortBy: "revenue", direction: "desc"));
        // The revenue minimum is inclusive, so c, at exactly 200, is kept; sorted by orders, b
        // (30) comes before c (9).
        Assert.Equal(["b", "c"], await Names(_merchant, minRevenue: 200m, sortBy: "orders", direction: "desc"));
        // minOrders 10 keeps a, at exactly 10, and drops c, at 9.
        Assert.Equal(["a", "b"], await Names(_merchant, minOrders: 10, sortBy: "name"));
        // With no owner, all four rank by revenue as d, b, c, a; page 2 of size 1 is b.
        Assert.Equal(["b"], await Names(sortBy: "revenue", direction: "desc", page: 2, pageSize: 1));
        // By revenue alone c (200) would come before a (100); the expected d, b, a fits leaving
        // out the inactive c, and also fits ranking by orders (90, 30, 10, 9).
        Assert.Equal(["d", "b", "a"], (await repository.GetTopPerformingChannelsAsync(count: 3)).Select(c => c.Name));
        // A page size or count of zero gives an empty result rather than an error or a default.
        Assert.Empty(await Names(pageSize: 0));
        Assert.Empty(await repository.GetTopPerformingChannelsAsync(count: 0));
        Assert.Equal(["b"], (await repository.SearchChannelsAsync("b", _merchant)).Select(c => c.Name));
    }

    [Fact]
    public async Task Revenue_is_summed_by_channel_type_for_one_merchant_or_all()
    {
        var repository = Repository;
        await Create("a", SalesChannelType.OnlineStore, 100m);
        await Create("b", SalesChannelType.Marketplace, 300m);
        await Create("c", SalesChannelType.Marketplace, 200m, active: false);
        await Create("d", SalesChannelType.PointOfSale, 50m, merchant: DbObjectId.NewId());

        Assert.Equal(new Dictionary<SalesChannelType, decimal> { [SalesChannelType.OnlineStore] = 100m, [SalesChannelType.Marketplace] = 500m },
            await repository.GetRevenueByChannelTypeAsync(_merchant));
        // c is inactive, yet its 200 is in the Marketplace sum: 300 + 200 = 500. The merchant's
        // total is 100 + 500 = 600, and with no merchant the other merchant's 50 brings it to 650.
        Assert.Equal(50m, (await repository.GetRevenueByChannelTypeAsync())![SalesChannelType.PointOfSale]);
        Assert.Equal(600m, await repository.GetTotalRevenueAsync(_merchant));
        Assert.Equal(650m, await repository.GetTotalRevenueAsync());
        // Grouping by type also keeps the inactive c, so Marketplace holds b and c.
        Assert.Equal(2, (await repository.GetChannelsGroupedByTypeAsync(_merchant))![SalesChannelType.Marketplace].Count);
    }

    [Fact]
    public async Task Channels_for_sync_are_active_syncing_ones_never_or_long_ago_synced()
    {
        var repository = Repository;
        // A channel is active with order sync on unless the arguments say otherwise; a null
        // lastSync means the channel has never synced.
        async Task<SalesChannel> Syncing(string name, DateTime? lastSync, bool active = true, bool orders = true)
            => await repository.CreateAsync(new SalesChannel
            {
                Name = name, IsActive = active, EnableOrderSync = orders, SyncSettings = new SalesChannelSyncSettings { LastSyncUtc = lastSync }
            });
        await Syncing("stale", DateTime.UtcNow.AddHours(-3));
        await Syncing("never", null);
        await Syncing("fresh", DateTime.UtcNow.AddMinutes(-10));
        await Syncing("off", null, active: false);
        await Syncing("manual", null, orders: false);

        // Only active channels with order sync qualify. fresh, synced ten minutes ago, is not yet
        // due, while stale, at three hours, is, so the cutoff lies between those ages. The
        // never-synced channel is listed first.
        Assert.Equal(["never", "stale"], (await repository.GetChannelsForSyncAsync()).Select(c => c.Name));
    }
}

public class ShippingProviderRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private ShippingProviderRepository Repository => new(Db, Config);

    /// <summary>
    /// Countries go into SupportedCountries as given, and the base rate is the only cost set.
    /// </summary>
    private Task<ShippingProvider> Create(string name, decimal baseRate, bool active = true, params string[] countries)
        => Repository.CreateAsync(new ShippingProvider
        {
            Name = name, IsActive = active, SupportedCountries = countries.ToList(),
            CostStructure = new ShippingProviderCostStructure { BaseRate = baseRate }
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_provider()
    {
        var repository = Repository;
        var created = await Create("Post", 4m, countries: ["GB"]);

        created.ProviderType = ShippingProviderType.Aggregator;
        await repository.UpdateAsync(created);
        Assert.Equal(created.Id, Assert.Single(await repository.GetByTypeAsync(ShippingProviderType.Aggregator)).Id);
        Assert.Equal(1, await repository.GetActiveProvidersCountAsync());
        // Rates are scaled by the factor: a base of 4 × 1.5 = 6.
        Assert.True(await repository.BulkUpdateProviderRatesAsync([created.Id], 1.5m));
        Assert.Equal(6m, (await repository.GetByIdAsync(created.Id))!.CostStructure.BaseRate);
        Assert.True(await repository.DeleteAsync(created.Id));
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
    }

    [Fact]
    public async Task Selects_active_providers_by_country_service_and_rate()
    {
        var repository = Repository;
        var post = await Create("Post", 4m, countries: ["GB", "FR"]);
        await Create("Courier", 9m, countries: ["FR"]);
        await Create("Closed", 1m, active: false, countries: ["GB"]);
        // Capabilities and CostStructure.Currency are already present on the created entity, so
        // they can be set directly before the update.
        post.Capabilities.SupportsTracking = true;
        post.CostStructure.Currency.ThreeLetterCode = "GBP";
        await repository.UpdateAsync(post);

        // Closed also lists GB but is inactive, so only Post serves GB.
        Assert.Equal(["Post"], (await repository.GetProvidersForCountryAsync("GB")).Select(p => p.Name));
        // A provider matches if it supports any listed country, and neither supports DE. The
        // expected orders in this test all match name order; here Courier comes before Post,
        // though Post was created first.
        Assert.Equal(["Courier", "Post"], (await repository.GetProvidersBySupportedCountriesAsync(["FR", "DE"])).Select(p => p.Name));
        Assert.Equal(["Post"], (await repository.GetProvidersBySupportedServicesAsync(tracking: true)).Select(p => p.Name));
        // The rate range is inclusive at both ends and ignores activity: Closed at 1 and Post at 4
        // qualify, while Courier at 9 does not.
        Assert.Equal(["Closed", "Post"], (await repository.GetProvidersByRateRangeAsync(1m, 4m)).Select(p => p.Name));
        // The minimum base rate is inclusive, so Post, at exactly 4, is kept.
        Assert.Equal(["Courier", "Post"], (await repository.GetProvidersAsync(isActive: true, minBaseRate: 4m)).Select(p => p.Name));
        Assert.Equal(["Post"], (await repository.GetProvidersAsync(supportedCurrency: "GBP")).Select(p => p.Name));
    }

    [Fact]
    public async Task Usage_statistics_report_the_base_rate_and_fail_for_an_unknown_provider()
    {
        var repository = Repository;
        var post = await Create("Post", 4.5m);

        var statistics = await repository.GetProviderUsageStatisticsAsync(post.Id);
        // With no shipments, the reported average cost is the provider's base rate, 4.5.
        Assert.Equal((0, 4.5m), (statistics.TotalShipments, statistics.AverageShipmentCost));
        Assert.Equal(4.5m, (await repository.GetProviderPerformanceMetricsAsync(post.Id))["AverageShipmentCost"]);
        // For an unknown provider the metrics call returns an empty map, while the statistics call
        // throws.
        Assert.Empty(await repository.GetProviderPerformanceMetricsAsync(DbObjectId.NewId()));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetProviderUsageStatisticsAsync(DbObjectId.NewId()));
        Assert.Equal("Provider not found", missing.InnerException!.Message);
    }
}

public class MerchantShippingProviderRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    private MerchantShippingProviderRepository Repository => new(Db, Config);

    private Task<MerchantShippingProvider> Create(string name, bool active = true, DbObjectId? provider = null, DbObjectId? merchant = null,
        decimal priority = 0m, bool isDefault = false)
        => Repository.CreateAsync(new MerchantShippingProvider
        {
            MerchantId = merchant ?? _merchant, ShippingProviderId = provider ?? DbObjectId.NewId(), ProviderName = name, IsActive = active,
            PriorityScore = priority, IsDefault = isDefault
        });

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_merchants_provider()
    {
        var repository = Repository;
        var created = await Create("Post");

        // Adding one service mapping is enough for the provider to count as having custom rates;
        // resetting to the default configuration removes it from that list.
        created.ServiceMappings.Add(new ShippingServiceMapping { ServiceName = "Next day", ProviderServiceCode = "ND" });
        await repository.UpdateAsync(created);
        Assert.Equal(created.Id, Assert.Single(await repository.GetProvidersWithCustomRatesAsync(_merchant)).Id);
        Assert.True(await repository.ResetToDefaultConfigurationAsync(created.Id));
        Assert.Empty(await repository.GetProvidersWithCustomRatesAsync());
        // Cloning to another merchant adds a second record with the same shipping provider id.
        var clone = await repository.CloneMerchantProviderConfigurationAsync(created.Id, DbObjectId.NewId());
        Assert.Equal(2, await repository.GetTotalMerchantProvidersCountAsync());
        Assert.Equal(created.ShippingProviderId, clone.ShippingProviderId);
        Assert.True(await repository.DeleteAsync(created.Id));
        Assert.False(await repository.DeleteAsync(created.Id));
        Assert.Null(await repository.GetByIdAsync(created.Id));
    }

    [Fact]
    public async Task Stored_credentials_let_the_configuration_validate()
    {
        var repository = Repository;
        var created = await Create("Post");

        // Credentials are a string map; once a key is stored, the configuration validates.
        Assert.True(await repository.UpdateMerchantProviderCredentialsAsync(created.Id, new() { ["key"] = "k1" }));

        Assert.Equal("k1", (await repository.GetByIdAsync(created.Id))!.ApiCredentials["key"]);
        Assert.True(await repository.ValidateMerchantProviderConfigurationAsync(created.Id));
    }

    [Fact]
    public async Task Selects_a_merchants_enabled_providers_and_its_default()
    {
        var repository = Repository;
        // Off is inactive, On is the default, and Other belongs to another merchant.
        await Create("Off", active: false);
        var on = await Create("On", isDefault: true);
        await Create("Other", merchant: DbObjectId.NewId());

        Assert.Equal(on.Id, (await repository.GetDefaultMerchantProviderAsync(_merchant))!.Id);
        Assert.Equal(["On"], (await repository.GetEnabledMerchantProvidersAsync(_merchant)).Select(p => p.ProviderName));
        Assert.Equal(["Off"], (await repository.GetMerchantProvidersAsync(_merchant, isEnabled: false)).Select(p => p.ProviderName));
        // Only On comes back as top priority: the inactive Off and the other merchant's row are
        // left out.
        Assert.Equal(["On"], (await repository.GetTopPriorityProvidersAsync(_merchant)).Select(p => p.ProviderName));
        Assert.Null(await repository.GetDefaultMerchantProviderAsync(DbObjectId.NewId()));

        // After validation fails for lack of credentials, the merchant has no default provider, so
        // a failed validation changes what is stored.
        Assert.False(await repository.ValidateMerchantProviderConfigurationAsync(on.Id));   // no credentials
        Assert.Null(await repository.GetDefaultMerchantProviderAsync(_merchant));
    }

    [Fact]
    public async Task Priority_scores_and_the_default_flag_select_and_order_a_merchants_providers()
    {
        var repository = Repository;
        var low = await Create("Low", priority: 1m);
        var high = await Create("High", priority: 9m, isDefault: true);
        await Create("Mid", priority: 5m);

        Assert.Equal(high.Id, (await repository.GetDefaultMerchantProviderAsync(_merchant))!.Id);
        // Top priority sorts by score descending, High 9 then Mid 5; Low 1 falls outside the count
        // of 2.
        Assert.Equal(["High", "Mid"], (await repository.GetTopPriorityProvidersAsync(_merchant, 2)).Select(p => p.ProviderName));
        // The range 4 to 9 is inclusive and its order is not asserted, so the names are sorted
        // before comparing.
        Assert.Equal(["High", "Mid"], (await repository.GetByPriorityRangeAsync(_merchant, 4m, 9m)).Select(p => p.ProviderName).Order());
        Assert.Equal(["Mid"], (await repository.GetMerchantProvidersAsync(_merchant, minPriorityScore: 2m, maxPriorityScore: 6m)).Select(p => p.ProviderName));
        Assert.Equal(["High"], (await repository.GetMerchantProvidersAsync(_merchant, isDefault: true)).Select(p => p.ProviderName));
        // sortBy priority orders ascending: Low 1, Mid 5, High 9.
        Assert.Equal(["Low", "Mid", "High"], (await repository.GetMerchantProvidersAsync(_merchant, sortBy: "priority")).Select(p => p.ProviderName));
        // Scores pair with ids by position; raising Low to 10 puts it on top.
        Assert.True(await repository.BulkUpdatePriorityScoresAsync([low.Id], [10m]));
        Assert.Equal(["Low"], (await repository.GetTopPriorityProvidersAsync(_merchant, 1)).Select(p => p.ProviderName));
    }

    [Fact]
    public async Task Analytics_count_a_merchants_providers_and_popularity_counts_merchants_per_provider()
    {
        var repository = Repository;
        var post = DbObjectId.NewId();
        // For _merchant, Post is active and Courier inactive, giving 2 configured and 1 enabled,
        // with Post named best performing.
        await Create("Post", provider: post);
        await Create("Courier", active: false);
        await Create("Post", provider: post, merchant: DbObjectId.NewId());

        var analytics = await repository.GetMerchantProviderAnalyticsAsync(_merchant);
        Assert.Equal((2, 1, "Post"), (analytics.TotalConfiguredProviders, analytics.EnabledProviders, analytics.BestPerformingProvider));
        Assert.Equal(2, analytics.UsageByProvider.Count);
        // Popularity counts merchants per provider id: post is configured for _merchant and for
        // one other merchant.
        Assert.Equal(2, (await repository.GetProviderPopularityMetricsAsync())[post]);
        await Create("Post again", provider: post);
        // A second row for the same provider and merchant adds no entry, because usage is keyed by
        // provider; the count stays at 2.
        Assert.Equal(2, (await repository.GetMerchantProviderAnalyticsAsync(_merchant)).UsageByProvider.Count);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetMerchantProviderAnalyticsAsync(DbObjectId.Empty));
        Assert.IsType<ArgumentException>(empty.InnerException);
    }
}

/// <summary>The Biz OmniChannel repositories, over the same entities and collections.</summary>
public class BizChannelAndShippingRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Biz_channels_are_stored_listed_counted_and_reach_the_main_repositorys_collection()
    {
        var repository = new BizOmni.EnhancedSalesChannelRepository(Db, Config);
        // Till is created without IsActive set to true; the update below sets it, so Till passes
        // the active filter.
        var created = (await repository.CreateAsync(new SalesChannel { Name = "Till", ChannelType = SalesChannelType.PointOfSale, TotalRevenue = 7m }))!;
        await repository.CreateAsync(new SalesChannel { Name = "Web", ChannelType = SalesChannelType.OnlineStore, IsActive = true, TotalRevenue = 5m });

        created.IsActive = true;
        Assert.True(await repository.UpdateAsync(created));
        Assert.Equal(["Till"], (await repository.ListAsync(type: SalesChannelType.PointOfSale, isActive: true)).Select(c => c.Name));
        // Both channels count, and revenue sums to 7 + 5 = 12.
        Assert.Equal((2, 12m), (await repository.CountAsync(), await repository.TotalRevenueAsync()));
        // The main repository reads the Biz-created channel by its DbObjectId, while the Biz
        // repository takes ids as strings.
        Assert.Equal("Till", (await new EnhancedSalesChannelRepository(Db, Config).GetByIdAsync(created.Id))!.Name);
        Assert.True(await repository.DeleteAsync(created.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(created.Id.ToString()));
    }

    [Fact]
    public async Task Biz_allocations_reserve_and_release_within_what_is_allocated()
    {
        var repository = new BizOmni.SalesChannelStockAllocationRepository(Db, Config);
        // Ten units are allocated; reserve and release address the allocation by channel name and
        // SKU.
        var created = await repository.CreateAsync(new SalesChannelStockAllocation { SalesChannelName = "web", ProductSku = "SKU-1", AllocatedQuantity = 10 });

        Assert.Equal(10, await repository.GetAllocatedQuantityAsync("web", "SKU-1"));
        // Reserving 6 of 10 succeeds and another 5 would make 11, so it is refused. Releasing 7
        // exceeds the 6 reserved and is refused, and releasing 2 leaves 4.
        Assert.True(await repository.ReserveStockAsync("web", "SKU-1", 6));
        Assert.False(await repository.ReserveStockAsync("web", "SKU-1", 5));
        Assert.False(await repository.ReleaseStockAsync("web", "SKU-1", 7));
        Assert.True(await repository.ReleaseStockAsync("web", "SKU-1", 2));
        Assert.Equal(4, (await repository.GetByIdAsync(created.Id.ToString()))!.ReservedQuantity);
        Assert.Single(await repository.ListAsync(channelId: "web", sku: "SKU-1"));
        // SKU matching is case-sensitive, so sku-1 finds nothing.
        Assert.Empty(await repository.ListAsync(sku: "sku-1"));
        Assert.True(await repository.UpdateAsync(created));
        Assert.True(await repository.DeleteAsync(created.Id.ToString()));
        // After the delete, the allocated quantity for the channel and SKU reads 0.
        Assert.Equal(0, await repository.GetAllocatedQuantityAsync("web", "SKU-1"));
    }

    [Fact]
    public async Task Biz_concurrent_reserves_and_releases_each_count_once_and_never_oversell()
    {
        var repository = new BizOmni.SalesChannelStockAllocationRepository(Db, Config);
        var created = await repository.CreateAsync(new SalesChannelStockAllocation { SalesChannelName = "web", ProductSku = "SKU-2", AllocatedQuantity = 10 });

        // Twenty single-unit reserves race against 10 allocated units; at most 10 may succeed, and
        // the lower bound of 1 also allows some attempts to fail while stock remains.
        var reserved = (await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => repository.ReserveStockAsync("web", "SKU-2", 1)))).Count(r => r);
        Assert.InRange(reserved, 1, 10);
        // The stored reserved quantity must equal the number of successful calls, so no success is
        // lost or counted twice.
        Assert.Equal(reserved, (await repository.GetByIdAsync(created.Id.ToString()))!.ReservedQuantity);
        var released = (await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => repository.ReleaseStockAsync("web", "SKU-2", 1)))).Count(r => r);
        // Twenty releases also race, and each successful one is subtracted exactly once.
        Assert.Equal(reserved - released, (await repository.GetByIdAsync(created.Id.ToString()))!.ReservedQuantity);
    }

    [Fact]
    public async Task Biz_shipping_providers_are_stored_and_listed_by_country_and_activity()
    {
        var repository = new BizOmni.ShippingProviderRepository(Db, Config);
        var post = await repository.CreateAsync(new ShippingProvider { Name = "Post", IsActive = true, SupportedCountries = ["GB"] });
        await repository.CreateAsync(new ShippingProvider { Name = "Courier", SupportedCountries = ["FR"] });

        // Post matches GB, and Courier is listed only under FR.
        Assert.Equal(["Post"], (await repository.GetByCountryAsync("GB")).Select(p => p.Name));
        Assert.Equal(["Post"], (await repository.ListAsync(isActive: true)).Select(p => p.Name));
        Assert.Equal(["Courier"], (await repository.ListAsync(country: "FR")).Select(p => p.Name));
        post.Name = "Royal Post";
        Assert.True(await repository.UpdateAsync(post));
        // The rename made through the Biz repository is visible through the main repository, which
        // reads the same collection.
        Assert.Equal("Royal Post", (await new ShippingProviderRepository(Db, Config).GetByIdAsync(post.Id))!.Name);
        Assert.True(await repository.DeleteAsync(post.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(post.Id.ToString()));
    }

    [Fact]
    public async Task Biz_merchant_providers_are_stored_and_listed_by_merchant_and_activity()
    {
        var repository = new BizOmni.MerchantShippingProviderRepository(Db, Config);
        var created = await repository.CreateAsync(new MerchantShippingProvider { MerchantId = DbObjectId.NewId(), MerchantName = "Corner Shop", IsActive = true });
        // Bakery has no merchant id and IsActive is not set to true; the listing with isActive
        // false returns it.
        await repository.CreateAsync(new MerchantShippingProvider { MerchantName = "Bakery" });

        // The Biz listing takes the merchant id as a string.
        Assert.Equal(["Corner Shop"], (await repository.ListAsync(merchantId: created.MerchantId.ToString())).Select(p => p.MerchantName));
        Assert.Equal(["Bakery"], (await repository.ListAsync(isActive: false)).Select(p => p.MerchantName));
        created.ProviderName = "Post";
        Assert.True(await repository.UpdateAsync(created));
        Assert.Equal("Post", (await repository.GetByIdAsync(created.Id.ToString()))!.ProviderName);
        Assert.True(await repository.DeleteAsync(created.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(created.Id.ToString()));
    }
}
