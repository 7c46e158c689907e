/*
 * Tests the account repositories, each built from the configuration alone. The checks cover
 * credential lockout and token cleanup, that contact creation always inserts, and customer group
 * search and counts by merchant. They also cover searches for active merchants whose total ignores
 * paging, and how social identities are relinked and deactivated.
 */
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Core.Accounts;

namespace TorroZo.Data.Platform.Tests.Core;

// The repositories of src/Core/Accounts are built from the configuration alone, as their version's callers build them.

public class CoreAuthCredentialsRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_credentials_locks_after_five_failures_and_cleans_expired_tokens()
    {
        var repository = new AuthCredentialsRepository(Config);
        var contact = DbObjectId.NewId();
        // The credentials start at four failed attempts, with a reset token that expired a minute
        // ago.
        var id = (await repository.CreateAsync(new AuthCredentials
        {
            ContactId = contact, AccessFailedCount = 4, PasswordResetToken = "reset", PasswordResetExpiresUtc = DateTime.UtcNow.AddMinutes(-1)
        })).Id;

        Assert.True(await repository.HasCredentialsAsync(contact));
        // One more failure makes five, which turns on lockout.
        Assert.True(await repository.RecordFailedLoginAttemptAsync(id, 4));
        Assert.True((await repository.GetByContactIdAsync(contact)).LockoutEnabled);
        // While the account is locked, a further failed attempt reports false.
        Assert.False(await repository.RecordFailedLoginAttemptAsync(id, 4));
        Assert.True(await repository.UnlockAccountAsync(id));
        Assert.True(await repository.RecordSuccessfulLoginAsync(id));
        // Only the reset token that expired a minute ago is returned.
        Assert.Single(await repository.GetExpiredTokensAsync());
        await repository.CleanupExpiredTokensAsync();
        // The cleanup clears the expired reset token on the stored credentials.
        Assert.Null((await repository.GetByContactIdAsync(contact)).PasswordResetToken);
        Assert.True(await repository.DeleteByContactIdAsync(contact));
        Assert.False(await repository.HasCredentialsAsync(contact));
    }
}

public class CoreContactRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Create_always_stores_a_new_contact()
    {
        var repository = new ContactRepository(Config);
        var contact = await repository.CreateContactAsync(new Contact { Email = "a@shop.test" });
        var first = contact.Id;
        // Passing the already stored contact again inserts a second record under a new id.
        await repository.CreateContactAsync(contact);

        Assert.NotEqual(first, contact.Id);
        Assert.Equal(2, await Db.Contacts.CountAsync());
    }
}

public class CoreCustomerGroupRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_searches_and_deletes_a_merchants_groups()
    {
        var repository = new CustomerGroupRepository(Config);
        var merchant = DbObjectId.NewId();
        // Gold is set Active. Silver has no status set, and the counts treat it as not active.
        var gold = await repository.CreateAsync(new Tag<CustomerGroupData> { Name = "Gold", OwnerMerchantId = merchant, Status = EntityStatus.Active });
        await repository.CreateAsync(new Tag<CustomerGroupData> { Name = "Silver", OwnerMerchantId = merchant });

        Assert.Equal("Gold", (await repository.GetByIdAsync(gold.Id, merchant)).Name);
        Assert.Equal(gold.Id, (await repository.GetByNameAsync("Gold", merchant)).Id);
        // With descending order the names come back as Silver then Gold.
        Assert.Equal(["Silver", "Gold"], (await repository.SearchAsync(merchant, ascending: false)).Select(g => g.Name));
        // The search text "Sil" matches part of a name.
        Assert.Equal(1, await repository.CountAsync(merchant, "Sil"));
        Assert.Equal(["Gold"], (await repository.SearchAsync(merchant, isActive: true)).Select(g => g.Name));
        Assert.Equal(1, await repository.CountAsync(merchant, isActive: false));
        Assert.False(await repository.DeleteAsync(gold.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(gold.Id, merchant));
        // Of the merchant's two groups only Silver is left.
        Assert.Single(await repository.GetByMerchantAsync(merchant));
    }
}

public class CoreMerchantRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Finds_active_merchants_and_searches_with_a_filtered_total()
    {
        var repository = new MerchantRepository(Config);
        await repository.CreateMerchantAsync(new Merchant { Name = "Alpha Foods", Industry = "Food", Tier = MerchantTier.Basic, Status = EntityStatus.Active });
        await repository.CreateMerchantAsync(new Merchant { Name = "Beta", Email = "hi@FOODS.test", Industry = "Food", Tier = MerchantTier.Enterprise, Status = EntityStatus.Active });
        var closed = await repository.CreateMerchantAsync(new Merchant { Name = "Gamma", Industry = "Books", Status = EntityStatus.Inactive });

        // The account of an inactive merchant is not returned.
        Assert.Null(await repository.GetMerchantAccountAsync(closed.Id));
        Assert.Equal(2, (await repository.GetAllActiveMerchantsAsync()).Count);
        Assert.Equal(["Alpha Foods", "Beta"], (await repository.SearchMerchantsAsync(new MerchantQuery { Search = "foods" })).Select(m => m.Name));
        // Two merchants are in Food. Sorted by tier descending with a page size of 1,
        // Enterprise-tier Beta comes first.
        var page = await repository.SearchMerchantsAsync(new MerchantQuery { Industry = "Food", Sort = "tier desc", PageSize = 1 });
        Assert.Equal(["Beta"], page.Select(m => m.Name));
        // The total counts the whole filtered set, not just the page.
        Assert.Equal(2, page.TotalRecordsCount);
    }
}

public class CoreSocialIdentityRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Links_and_unlinks_an_identity_again_after_relinking()
    {
        var repository = new SocialIdentityRepository(Config);
        var contact = DbObjectId.NewId();
        var first = await repository.CreateAsync(new SocialIdentity { ContactId = contact, Provider = SocialProvider.Google, ProviderUserId = "g-1" });

        Assert.Equal(first.Id, (await repository.GetByProviderUserIdAsync(SocialProvider.Google, "g-1"))!.Id);
        // Setting an expiry a minute in the past puts the identity among the expired tokens.
        await repository.UpdateTokensAsync(first.Id, "access", null, DateTime.UtcNow.AddMinutes(-1));
        Assert.Single(await repository.GetExpiredTokensAsync());
        Assert.True(await repository.DeactivateByContactAndProviderAsync(contact, SocialProvider.Google));

        // After deactivation the same provider user can be linked again as a new identity.
        var again = await repository.CreateAsync(new SocialIdentity { ContactId = contact, Provider = SocialProvider.Google, ProviderUserId = "g-1" });
        // The lookup by contact and provider returns the new identity, not the deactivated one.
        Assert.Equal(again.Id, (await repository.GetByContactAndProviderAsync(contact, SocialProvider.Google))!.Id);
        Assert.True(await repository.DeactivateByContactAndProviderAsync(contact, SocialProvider.Google));
        // After both deactivations no identity is listed for the contact.
        Assert.Empty(await repository.GetByContactIdAsync(contact));
    }
}
