/*
 * Tests the shipping repositories, most of which are scoped to a tenant. A repository bound to a
 * StaticTenantContext stamps its tenant on new records, reads and changes only its own tenant's
 * records, and refuses a record stamped with another tenant. Without a context, shipment create
 * and list throw, while zones and webhook lookups still work outside any tenant. Other classes
 * cover expiry in the rate cache, carrier configs whose secrets must arrive already protected,
 * per-tenant settings and fee schedules, fee postings made once per event, and webhook signatures
 * recorded only once.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Security;
using TorroZo.Common.Platform.Biz.Shipping;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Biz.Shipping;

namespace TorroZo.Data.Platform.Tests.Shipping;

public class ShipmentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Builds a shipment repository bound to the given tenant; every call in a test can build a
    /// fresh one because the scope lives in the context.
    /// </summary>
    private ShipmentRepository For(string? tenant) => new(Db, Config, new StaticTenantContext(tenant));

    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_tenants_shipment()
    {
        var repository = For("t1");
        var created = await repository.CreateAsync(new Shipment { CarrierCode = "ups", TrackingNumber = "1Z" });

        // The tenant comes from the context, since the shipment was created without one.
        Assert.Equal("t1", created!.TenantId);
        created.ShipmentStatus = ShipmentStatus.InTransit;
        Assert.True(await repository.UpdateAsync(created));
        Assert.Equal(ShipmentStatus.InTransit, (await repository.GetByIdAsync(created.Id.ToString()))!.ShipmentStatus);
        Assert.Single(await repository.GetByCarrierAsync("ups"));
        Assert.True(await repository.DeleteAsync(created.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(created.Id.ToString()));
    }

    [Fact]
    public async Task One_tenant_never_sees_or_changes_anothers_shipments()
    {
        var mine = await For("t1").CreateAsync(new Shipment { CarrierCode = "ups" });
        await For("t2").CreateAsync(new Shipment { CarrierCode = "ups" });
        var other = For("t2");
        var id = mine!.Id.ToString();

        Assert.Null(await other.GetByIdAsync(id));
        // Each tenant sees only its own shipment, by id, in the list and by carrier.
        Assert.Single(await other.ListAsync());
        Assert.Single(await other.GetByCarrierAsync("ups"));
        mine.ShipmentStatus = ShipmentStatus.Cancelled;
        // Updates and deletes from another tenant return false, and t1's read below shows the
        // status unchanged.
        Assert.False(await other.UpdateAsync(mine));
        Assert.False(await other.DeleteAsync(id));
        Assert.Equal(ShipmentStatus.Pending, (await For("t1").GetByIdAsync(id))!.ShipmentStatus);

        mine.TenantId = "t2";
        // A scoped update refuses a record stamped with another tenant.
        Assert.False(await For("t1").UpdateAsync(mine));
        // An empty stamp is accepted, and the stored record still carries t1 afterwards.
        mine.TenantId = "";
        Assert.True(await For("t1").UpdateAsync(mine));
        Assert.Equal("t1", (await For("t1").GetByIdAsync(id))!.TenantId);
    }

    [Fact]
    public async Task Without_a_tenant_or_with_anothers_stamp_writes_and_reads_are_refused()
    {
        var anonymous = new ShipmentRepository(Db, Config);

        // With no tenant context, both creating and listing throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.CreateAsync(new Shipment()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.ListAsync());
        // A scoped repository also refuses to create a record already stamped with another tenant.
        await Assert.ThrowsAsync<InvalidOperationException>(() => For("t1").CreateAsync(new Shipment { TenantId = "t2" }));
    }

    [Fact]
    public async Task List_filters_by_order_carrier_and_status_and_pages_from_one()
    {
        var repository = For("t1");
        var order = DbObjectId.NewId();
        for (var i = 0; i < 3; i++)
            await repository.CreateAsync(new Shipment { OrderId = order, CarrierCode = "ups" });
        await repository.CreateAsync(new Shipment { OrderId = order, CarrierCode = "dhl", ShipmentStatus = ShipmentStatus.Delivered });
        // This ups shipment has no order, so it appears only in the lists that filter by carrier
        // alone.
        await repository.CreateAsync(new Shipment { CarrierCode = "ups" });

        Assert.Equal(4, (await repository.ListAsync(orderId: order.ToString())).Count);
        Assert.Equal(3, (await repository.ListAsync(orderId: order.ToString(), carrierCode: "ups")).Count);
        Assert.Single(await repository.ListAsync(status: ShipmentStatus.Delivered));
        // There are four ups shipments in pages of three: page 1 holds three and page 2 the
        // fourth, so pages count from one.
        Assert.Equal(3, (await repository.ListAsync(page: 1, pageSize: 3, carrierCode: "ups")).Count);
        Assert.Single(await repository.ListAsync(page: 2, pageSize: 3, carrierCode: "ups"));
    }

    [Fact]
    public async Task Webhook_finds_by_tracking_number_unscoped_and_updates_only_the_matching_tenants_record()
    {
        var shipment = await For("t1").CreateAsync(new Shipment { CarrierCode = "ups", TrackingNumber = "1Z9" });
        // Built without a tenant context, as a webhook handler has no tenant.
        var webhook = new ShipmentRepository(Db, Config);

        // The lookup by tracking number ignores tenant scope and matches the carrier code
        // regardless of case.
        var found = await webhook.GetByTrackingNumberAsync("1Z9", "UPS");
        Assert.Equal(shipment!.Id, found!.Id);
        Assert.Null(await webhook.GetByTrackingNumberAsync("1Z9", "dhl"));

        found.ShipmentStatus = ShipmentStatus.Delivered;
        found.TenantId = "t2";
        // The webhook update applies only when the stamp matches the stored record's tenant: t2 is
        // refused and t1 accepted.
        Assert.False(await webhook.UpdateFromWebhookAsync(found));
        found.TenantId = "t1";
        Assert.True(await webhook.UpdateFromWebhookAsync(found));
        Assert.Equal(ShipmentStatus.Delivered, (await For("t1").GetByIdAsync(found.Id.ToString()))!.ShipmentStatus);
        found.TrackingNumber = null;
        // An update without a tracking number throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => webhook.UpdateFromWebhookAsync(found));
    }
}

public class ReturnShipmentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_a_return_and_finds_it_by_id_original_shipment_and_tenant()
    {
        // Built without a tenant context, so each list call names its tenant.
        var repository = new ReturnShipmentRepository(Db, Config);
        var original = DbObjectId.NewId();
        var created = await repository.CreateAsync(new ReturnShipment { OriginalShipmentId = original, TenantId = "t1", CustomerEmail = "a@x.io" });
        await repository.CreateAsync(new ReturnShipment { OriginalShipmentId = DbObjectId.NewId(), TenantId = "t1", CustomerEmail = "b@x.io" });
        await repository.CreateAsync(new ReturnShipment { OriginalShipmentId = DbObjectId.NewId(), TenantId = "t2" });

        Assert.Equal(created!.Id, (await repository.GetByIdAsync(created.Id.ToString()))!.Id);
        Assert.Equal(created.Id, (await repository.GetByOriginalShipmentIdAsync(original.ToString()))!.Id);
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        // t1 has two returns, and the optional email narrows the list to one.
        Assert.Equal(2, (await repository.ListAsync("t1")).Count);
        Assert.Single(await repository.ListAsync("t1", "a@x.io"));
        created.CustomerEmail = "c@x.io";
        Assert.True(await repository.UpdateAsync(created));
        Assert.Single(await repository.ListAsync("t1", "c@x.io"));
    }
}

public class ShippingMethodRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_a_merchants_methods_by_name_a_page_at_a_time()
    {
        var merchant = DbObjectId.NewId();
        foreach (var name in new[] { "b", "c", "a" })
            await Db.ShippingMethods.InsertAsync(new ShippingMethod { Name = name, OwnerMerchantId = merchant });
        await Db.ShippingMethods.InsertAsync(new ShippingMethod { Name = "0", OwnerMerchantId = DbObjectId.NewId() });
        var repository = new ShippingMethodRepository(Db, Config);

        // PageIndex counts from zero: index 0 with size 2 holds a and b, and index 1 holds c.
        var first = await repository.GetShippingMethodsAsync(new ShippingMethodQuery { OwnerMerchantId = merchant, PageSize = 2 });
        var second = await repository.GetShippingMethodsAsync(new ShippingMethodQuery { OwnerMerchantId = merchant, PageSize = 2, PageIndex = 1 });
        var descending = await repository.GetShippingMethodsAsync(new ShippingMethodQuery { OwnerMerchantId = merchant, PageSize = 5, Sort = "name desc" });
        // Without an owner filter, every merchant's methods are listed, four in all.
        var everyone = await repository.GetShippingMethodsAsync(new ShippingMethodQuery { PageSize = 5 });

        Assert.Equal(["a", "b"], first.Select(m => m.Name));
        Assert.Equal(["c"], second.Select(m => m.Name));
        Assert.Equal(["c", "b", "a"], descending.Select(m => m.Name));
        Assert.Equal(4, everyone.Count);
    }
}

public class ShippingZoneRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_a_tenants_zone()
    {
        var repository = new ShippingZoneRepository(Db, Config, new StaticTenantContext("t1"));
        var zone = await repository.CreateAsync(new ShippingZone { IsActive = true });

        Assert.Equal("t1", zone.TenantId);
        zone.IsActive = false;
        Assert.True(await repository.UpdateAsync(zone));
        Assert.False((await repository.GetByIdAsync(zone.Id.ToString()))!.IsActive);
        zone.TenantId = "t2";
        // Restamping the zone with another tenant makes the update return false, and the stored
        // zone stays readable by t1.
        Assert.False(await repository.UpdateAsync(zone));
        Assert.NotNull(await repository.GetByIdAsync(zone.Id.ToString()));
        Assert.True(await repository.DeleteAsync(zone.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(zone.Id.ToString()));
    }

    [Fact]
    public async Task Zones_are_listed_by_active_state_within_the_tenant()
    {
        var repository = new ShippingZoneRepository(Db, Config, new StaticTenantContext("t1"));
        await repository.CreateAsync(new ShippingZone { IsActive = true });
        await repository.CreateAsync(new ShippingZone { IsActive = true });
        await repository.CreateAsync(new ShippingZone { IsActive = false });
        var other = await new ShippingZoneRepository(Db, Config, new StaticTenantContext("t2")).CreateAsync(new ShippingZone { IsActive = true });

        Assert.Equal(2, (await repository.ListAsync(true)).Count);
        Assert.Single(await repository.ListAsync(false));
        Assert.Equal(3, (await repository.ListAsync()).Count);
        // Another tenant's zone can be neither read nor deleted through this repository.
        Assert.Null(await repository.GetByIdAsync(other.Id.ToString()));
        Assert.False(await repository.DeleteAsync(other.Id.ToString()));
    }

    [Fact]
    public async Task A_repository_without_tenant_keeps_its_zones_apart_and_can_read_them_back()
    {
        var anonymous = new ShippingZoneRepository(Db, Config);
        var zone = await anonymous.CreateAsync(new ShippingZone { IsActive = true });

        Assert.Equal(zone.Id, (await anonymous.GetByIdAsync(zone.Id.ToString()))!.Id);
        Assert.Single(await anonymous.ListAsync(true));
        // Zones created without a tenant stay invisible to a tenant-scoped repository.
        Assert.Empty(await new ShippingZoneRepository(Db, Config, new StaticTenantContext("t1")).ListAsync());
    }
}

public class ShippingRateCacheRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Upsert_keeps_one_entry_for_a_key_and_replaces_it()
    {
        var repository = new ShippingRateCacheRepository(Db, Config);
        // No ExpiresAt is given, and the check below shows that one is set later than CachedAt.
        var first = await repository.UpsertAsync(new ShippingRateCacheEntry { CacheKey = "k" });
        var later = DateTime.UtcNow.AddHours(1);
        await repository.UpsertAsync(new ShippingRateCacheEntry { CacheKey = "k", ExpiresAt = later });

        var stored = await Db.GetCollection<ShippingRateCacheEntry>().Find(FilterDefinition<ShippingRateCacheEntry>.Empty).ToListAsync();
        Assert.Single(stored);
        // Compared within a millisecond, because the database stores DateTime values only to
        // millisecond precision.
        Assert.Equal(later, stored[0].ExpiresAt, TimeSpan.FromMilliseconds(1));
        Assert.True(first.ExpiresAt > first.CachedAt);
        Assert.NotNull(await repository.GetAsync("k"));
        Assert.True(await repository.DeleteAsync("k"));
        Assert.Null(await repository.GetAsync("k"));
    }

    [Fact]
    public async Task Expired_entries_read_as_absent_and_ExpireStale_removes_only_them()
    {
        var repository = new ShippingRateCacheRepository(Db, Config);
        var collection = Db.GetCollection<ShippingRateCacheEntry>();
        await repository.UpsertAsync(new ShippingRateCacheEntry { CacheKey = "fresh" });
        // Inserted straight into the collection with past expiry times, bypassing UpsertAsync.
        await collection.InsertManyAsync([
            new ShippingRateCacheEntry { CacheKey = "old1", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) },
            new ShippingRateCacheEntry { CacheKey = "old2", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }]);

        // Reading an expired entry returns null and also removes it: three documents were stored
        // and two remain.
        Assert.Null(await repository.GetAsync("old1"));
        Assert.Equal(2, await collection.CountDocumentsAsync(FilterDefinition<ShippingRateCacheEntry>.Empty));
        // ExpireStale deletes the remaining expired entry, old2, and returns true; a second call
        // finds nothing to delete and returns false.
        Assert.True(await repository.ExpireStaleAsync());
        Assert.False(await repository.ExpireStaleAsync());
        Assert.Equal("fresh", (await collection.Find(FilterDefinition<ShippingRateCacheEntry>.Empty).SingleAsync()).CacheKey);
    }
}

public class CarrierConfigRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Credentials protected with DataProtector, the only form the repository accepts in the
    /// encrypted fields.
    /// </summary>
    private static readonly string Secret = DataProtector.Protect("{\"key\":\"k\"}");

    [Fact]
    public async Task Stores_a_tenants_own_config_and_finds_updates_and_deletes_it()
    {
        var repository = new CarrierConfigRepository(Db, Config, new StaticTenantContext("t1"));
        var config = await repository.CreateAsync(new CarrierConfig { TenantId = "t1", CarrierCode = "ups", AccountMode = CarrierAccountMode.Byo, EncryptedCredentials = Secret, IsActive = true });
        var id = config.Id.ToString();

        Assert.Equal(config.Id, (await repository.GetByIdAsync(id))!.Id);
        // GetByoAsync finds a config only when the tenant passed with the id owns it.
        Assert.NotNull(await repository.GetByoAsync("t1", id));
        Assert.Null(await repository.GetByoAsync("t2", id));
        // ListAsync filters on IsActive within the context tenant; after the update below the
        // config moves to the inactive list.
        Assert.Single(await repository.ListAsync(true));
        Assert.Empty(await repository.ListAsync(false));
        config.IsActive = false;
        Assert.True(await repository.UpdateAsync(config));
        Assert.Single(await repository.ListAsync(false));
        config.TenantId = "t2";
        // An update carrying another tenant's stamp is refused, and the config stays with t1.
        Assert.False(await repository.UpdateAsync(config));
        Assert.NotNull(await repository.GetByoAsync("t1", id));
        // Another tenant's repository cannot read the config by id.
        Assert.Null(await new CarrierConfigRepository(Db, Config, new StaticTenantContext("t2")).GetByIdAsync(id));
        Assert.True(await repository.DeleteAsync(id));
        Assert.Null(await repository.GetByIdAsync(id));
    }

    [Fact]
    public async Task Platform_config_is_found_by_code_only_when_active_and_never_through_tenant_scope()
    {
        var repository = new CarrierConfigRepository(Db, Config, new StaticTenantContext("t1"));
        // Platform-mode configs carry no tenant.
        await repository.CreateAsync(new CarrierConfig { CarrierCode = "ups", AccountMode = CarrierAccountMode.Platform, EncryptedCredentials = Secret, IsActive = true });
        await repository.CreateAsync(new CarrierConfig { CarrierCode = "dhl", AccountMode = CarrierAccountMode.Platform, EncryptedCredentials = Secret });

        // Found by carrier code regardless of case, but only while active, which is why the
        // inactive dhl returns null.
        Assert.Equal("ups", (await repository.GetPlatformAsync("UPS"))!.CarrierCode);
        Assert.Null(await repository.GetPlatformAsync("dhl"));
        // Platform configs are left out of tenant-scoped listings and also out of a listing
        // without a context.
        Assert.Empty(await repository.ListAsync());
        Assert.Empty(await new CarrierConfigRepository(Db, Config).ListAsync());
    }

    [Fact]
    public async Task Plaintext_secrets_and_wrong_tenant_for_the_mode_are_refused_before_any_write()
    {
        var repository = new CarrierConfigRepository(Db, Config, new StaticTenantContext("t1"));

        // Each create is refused: plaintext credentials, a plaintext webhook secret, Platform mode
        // with a tenant, and Byo mode without one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateAsync(new CarrierConfig { TenantId = "t1", AccountMode = CarrierAccountMode.Byo, EncryptedCredentials = "plain" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateAsync(new CarrierConfig { TenantId = "t1", AccountMode = CarrierAccountMode.Byo, EncryptedCredentials = Secret, EncryptedWebhookSecret = "plain" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateAsync(new CarrierConfig { TenantId = "t1", AccountMode = CarrierAccountMode.Platform, EncryptedCredentials = Secret }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateAsync(new CarrierConfig { AccountMode = CarrierAccountMode.Byo, EncryptedCredentials = Secret }));
        // The count of zero shows that every refusal happened before anything was written.
        Assert.Equal(0, await Db.GetCollection<CarrierConfig>().CountDocumentsAsync(FilterDefinition<CarrierConfig>.Empty));
    }
}

public class CarrierAccountSettingRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Upsert_keeps_one_setting_per_tenant_and_carrier_code_in_any_case()
    {
        var repository = new CarrierAccountSettingRepository(Db, Config);
        var first = await repository.UpsertAsync(new CarrierAccountSetting { TenantId = "t1", CarrierCode = "UPS" });
        // Codes that differ only in case map to one setting per tenant, so the second upsert
        // returns the first record.
        var second = await repository.UpsertAsync(new CarrierAccountSetting { TenantId = "t1", CarrierCode = "ups" });
        await repository.UpsertAsync(new CarrierAccountSetting { TenantId = "t2", CarrierCode = "ups" });

        Assert.Equal(first.Id, second.Id);
        Assert.Single(await repository.ListAsync("t1"));
        Assert.Equal(first.Id, (await repository.GetAsync("t1", "Ups"))!.Id);
        Assert.True(await repository.DeleteAsync("t1", "UPS"));
        Assert.Null(await repository.GetAsync("t1", "ups"));
        Assert.NotNull(await repository.GetAsync("t2", "ups"));
        // A setting without a tenant throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpsertAsync(new CarrierAccountSetting { CarrierCode = "ups" }));
    }
}

public class CarrierAdjustmentRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Lists_the_adjustments_of_one_shipment()
    {
        var repository = new CarrierAdjustmentRepository(Db, Config);
        var shipment = DbObjectId.NewId();
        await repository.CreateAsync(new CarrierAdjustment { ShipmentId = shipment });
        await repository.CreateAsync(new CarrierAdjustment { ShipmentId = shipment });
        await repository.CreateAsync(new CarrierAdjustment { ShipmentId = DbObjectId.NewId() });

        Assert.Equal(2, (await repository.ListByShipmentAsync(shipment.ToString())).Count);
        // A string that is not a valid id gives an empty list rather than an exception.
        Assert.Empty(await repository.ListByShipmentAsync("short"));
    }
}

public class HandlingFeeScheduleRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_replaces_lists_and_deletes_a_tenants_schedules()
    {
        var repository = new HandlingFeeScheduleRepository(Db, Config);
        var schedule = await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t1", Version = 1 });
        schedule.IsActive = true;
        // The same object, now holding its id, is upserted again and so updated rather than
        // duplicated.
        await repository.UpsertAsync(schedule);
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t1", Version = 2 });
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t2", Version = 1 });

        // A tenant's schedules are listed with the newest version first.
        Assert.Equal([2, 1], (await repository.ListAsync("t1")).Select(s => s.Version));
        Assert.True((await repository.ListAsync("t1"))[1].IsActive);
        // Deletes every schedule of the tenant at once and leaves t2's untouched.
        Assert.True(await repository.DeleteAsync("t1"));
        Assert.Empty(await repository.ListAsync("t1"));
        Assert.Single(await repository.ListAsync("t2"));
        // A schedule without a tenant throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.UpsertAsync(new HandlingFeeSchedule()));
    }

    [Fact]
    public async Task The_active_schedule_is_the_tenants_highest_active_version()
    {
        var repository = new HandlingFeeScheduleRepository(Db, Config);
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t1", Version = 1, IsActive = true });
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t1", Version = 3, IsActive = true });
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t1", Version = 4 });
        await repository.UpsertAsync(new HandlingFeeSchedule { TenantId = "t2", Version = 9, IsActive = true });

        // Version 4 is higher but inactive, so the active schedule is version 3; t2's version 9
        // belongs to another tenant.
        Assert.Equal(3, (await repository.GetActiveAsync("t1"))!.Version);
        Assert.Null(await repository.GetActiveAsync("t3"));
    }
}

public class HandlingFeePostingRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Posts_once_for_a_tenant_event_and_subject_and_reverses_it()
    {
        var repository = new HandlingFeePostingRepository(Db, Config);
        var posted = await repository.CreateAsync(new HandlingFeePosting { TenantId = "t1", EventType = HandlingFeeEventType.Shipment, SubjectId = "s1" });

        Assert.NotNull(posted);
        // A second posting for the same tenant, event and subject returns null instead of a
        // duplicate, while another event type for that subject is a separate posting.
        Assert.Null(await repository.CreateAsync(new HandlingFeePosting { TenantId = "t1", EventType = HandlingFeeEventType.Shipment, SubjectId = "s1" }));
        Assert.NotNull(await repository.CreateAsync(new HandlingFeePosting { TenantId = "t1", EventType = HandlingFeeEventType.Return, SubjectId = "s1" }));
        // Reversing keeps the record, marks it Reversed and sets ReversedAt.
        Assert.True(await repository.ReverseAsync("t1", HandlingFeeEventType.Shipment, "s1"));
        var reversed = await repository.GetAsync("t1", HandlingFeeEventType.Shipment, "s1");
        Assert.True(reversed!.Reversed);
        Assert.NotNull(reversed.ReversedAt);
        // A reversal for another tenant finds no posting and returns false.
        Assert.False(await repository.ReverseAsync("t2", HandlingFeeEventType.Shipment, "s1"));
        // A blank subject returns null.
        Assert.Null(await repository.GetAsync("t1", HandlingFeeEventType.Shipment, " "));
    }
}

public class ShippingWebhookSignatureRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task A_signature_is_processed_only_once_MarkProcessed_has_recorded_it()
    {
        var repository = new ShippingWebhookSignatureRepository(Db, Config);

        Assert.False(await repository.IsProcessedAsync("UPS", "sig-1"));
        Assert.True(await repository.MarkProcessedAsync("UPS", "sig-1", DateTime.UtcNow));
        // Carrier codes are matched regardless of case, signatures exactly.
        Assert.True(await repository.IsProcessedAsync("ups", "sig-1"));
        Assert.False(await repository.IsProcessedAsync("ups", "SIG-1"));
        // Recording the same carrier and signature again returns false.
        Assert.False(await repository.MarkProcessedAsync("ups", "sig-1", DateTime.UtcNow));
        // A blank carrier code is refused, and no record is written for it.
        Assert.False(await repository.MarkProcessedAsync(" ", "sig-2", DateTime.UtcNow));
        // Exactly one document exists in the collection, with its carrier code stored in lower
        // case.
        var stored = await Db.GetDatabase().GetCollection<BsonDocument>("shipping_webhook_processed").Find(FilterDefinition<BsonDocument>.Empty).SingleAsync();
        Assert.Equal("ups", stored["carrierCode"].AsString);
    }
}
