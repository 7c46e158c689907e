/*
 * Tests the email account repository for one merchant. It covers the listing of active and
 * inactive mailboxes, lookups by user and address, and the unread, sync and quota counters. The
 * second test shows that a delete is soft. The record stays until PermanentlyDeleteAsync, but it
 * leaves every lookup and frees its address for reuse.
 */
using TorroZo.Common.Platform.Communications;
using TorroZo.Data.Platform.Communications;

namespace TorroZo.Data.Platform.Tests.Communications;

public class EmailAccountRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Stores_a_merchants_mailboxes_and_their_counters()
    {
        var repository = new EmailAccountRepository(Db, Config);
        var user = DbObjectId.NewId();
        var sales = await repository.CreateAsync(new EmailAccount { OwnerMerchantId = _merchant, UserId = user, Email = "sales@shop.test", IsActive = true });
        await repository.CreateAsync(new EmailAccount { OwnerMerchantId = _merchant, UserId = user, Email = "old@shop.test" });
        await repository.CreateAsync(new EmailAccount { OwnerMerchantId = _merchant, Email = "info@shop.test", IsActive = true });

        // By default only active mailboxes are listed, so "old" is left out until includeInactive
        // is set.
        Assert.Equal(2, (await repository.GetByMerchantIdAsync(_merchant)).Count);
        Assert.Equal(3, (await repository.GetByMerchantIdAsync(_merchant, includeInactive: true)).Count);
        // The user owns two mailboxes, but only the active one is returned.
        Assert.Equal(sales.Id, Assert.Single(await repository.GetByUserIdAsync(user, _merchant)).Id);
        Assert.Equal(sales.Id, (await repository.GetByEmailAsync("sales@shop.test", _merchant)).Id);

        var synced = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await repository.UpdateUnreadCountAsync(sales.Id, 7);
        await repository.UpdateLastSyncAsync(sales.Id, synced);
        // The value exceeds the int range, so QuotaUsed must hold a long.
        await repository.UpdateQuotaUsedAsync(sales.Id, 5_000_000_000L);
        var stored = await repository.GetByIdAsync(sales.Id, _merchant);
        Assert.Equal((7, synced, 5_000_000_000L), (stored.UnreadCount, stored.LastSyncAt!.Value, stored.QuotaUsed));
    }

    [Fact]
    public async Task A_deleted_mailbox_is_kept_but_no_longer_found_and_frees_its_address()
    {
        var repository = new EmailAccountRepository(Db, Config);
        var account = await repository.CreateAsync(new EmailAccount { OwnerMerchantId = _merchant, Email = "a@shop.test", IsActive = true });

        Assert.True(await repository.EmailExistsAsync("a@shop.test", _merchant));
        // Excluding the account's own id lets it keep its address when it is edited.
        Assert.False(await repository.EmailExistsAsync("a@shop.test", _merchant, account.Id));
        // A delete under another merchant's id fails.
        Assert.False(await repository.DeleteAsync(account.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(account.Id, _merchant));

        Assert.Null(await repository.GetByIdAsync(account.Id, _merchant));
        Assert.Empty(await repository.GetByMerchantIdAsync(_merchant, includeInactive: true));
        // Once deleted, the address counts as free again.
        Assert.False(await repository.EmailExistsAsync("a@shop.test", _merchant));
        // A second soft delete reports false because the account is no longer found.
        Assert.False(await repository.DeleteAsync(account.Id, _merchant));
        // A permanent delete still reaches the soft-deleted record. It succeeds once and then
        // reports false.
        Assert.True(await repository.PermanentlyDeleteAsync(account.Id));
        Assert.False(await repository.PermanentlyDeleteAsync(account.Id));
    }
}
