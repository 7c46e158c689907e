/*
 * Tests each account repository against the database that DbTest provides. Every test builds a
 * repository from Db and Config, writes through it, and then checks both the returned values and
 * what later lookups read back. Together they pin down status defaults on create versus save,
 * merchant and contact scoping, expiry handling, search paging and sorting, and the boolean
 * results for unknown ids.
 */
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Old.Accounts;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Old.Accounts;

namespace TorroZo.Data.Platform.Tests.Accounts;

public class AuthCredentialsRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test works with its own contact
    /// id.
    /// </summary>
    private readonly DbObjectId _contact = DbObjectId.NewId();

    [Fact]
    public async Task Stores_credentials_and_finds_them_by_contact_and_live_token()
    {
        var repository = new AuthCredentialsRepository(Db, Config);
        // The verification token expires in an hour and the reset token expired an hour ago, so
        // later lookups treat the two differently.
        var created = await repository.CreateAsync(new AuthCredentials
        {
            ContactId = _contact,
            EmailVerificationToken = "hashed-verify",
            EmailVerificationExpiresUtc = DateTime.UtcNow.AddHours(1),
            PasswordResetToken = "hashed-reset",
            PasswordResetExpiresUtc = DateTime.UtcNow.AddHours(-1),
            RefreshToken = "refresh"
        });

        Assert.False(created.Id.IsNullOrEmpty());
        // The credentials were created with no status set, and the test expects them to be stored
        // as Pending.
        Assert.Equal(EntityStatus.Pending, (await repository.GetByContactIdAsync(_contact)).Status);
        Assert.True(await repository.HasCredentialsAsync(_contact));
        Assert.Equal(created.Id, (await repository.GetByEmailVerificationTokenAsync("hashed-verify")).Id);
        // The reset token's expiry has passed, so a lookup by that token is expected to find
        // nothing.
        Assert.Null(await repository.GetByPasswordResetTokenAsync("hashed-reset"));
        Assert.Equal(created.Id, (await repository.GetByRefreshTokenAsync("refresh")).Id);
        // Exactly one record is expected, namely this one, through its expired reset token.
        Assert.Single(await repository.GetExpiredTokensAsync());

        // Cleanup is expected to clear only the expired reset token and its expiry, leaving the
        // live verification token in place.
        await repository.CleanupExpiredTokensAsync();
        var cleaned = await repository.GetByContactIdAsync(_contact);
        Assert.Null(cleaned.PasswordResetToken);
        Assert.Null(cleaned.PasswordResetExpiresUtc);
        Assert.Equal("hashed-verify", cleaned.EmailVerificationToken);

        // Delete reports true when it finds the record, and afterwards HasCredentialsAsync sees no
        // credentials for the contact.
        Assert.True(await repository.DeleteByContactIdAsync(_contact));
        Assert.False(await repository.HasCredentialsAsync(_contact));
    }

    [Fact]
    public async Task Create_keeps_the_status_of_credentials_that_have_an_id()
    {
        var repository = new AuthCredentialsRepository(Db, Config);
        // The credentials carry their own id and an Active status, unlike the record in the first
        // test.
        var given = new AuthCredentials { Id = DbObjectId.NewId(), ContactId = _contact, Status = EntityStatus.Active };

        await repository.CreateAsync(given);
        given.RefreshToken = "second";
        // A second create with the same id is expected to overwrite the stored document instead of
        // adding one, keeping the given status and taking the new refresh token.
        await repository.CreateAsync(given);

        var stored = await repository.GetByContactIdAsync(_contact);
        Assert.Equal(EntityStatus.Active, stored.Status);
        Assert.Equal("second", stored.RefreshToken);
        Assert.Equal(1, await Db.AuthCredentials.CountAsync());
    }

    [Fact]
    public async Task Fifth_failed_login_locks_and_a_successful_one_unlocks()
    {
        var repository = new AuthCredentialsRepository(Db, Config);
        // The count starts at 3, two failures short of the five that lock the account.
        var id = (await repository.CreateAsync(new AuthCredentials { ContactId = _contact, AccessFailedCount = 3 })).Id;

        // The second argument is the failed count the caller last saw, and this call moves the
        // count from 3 to 4.
        Assert.True(await repository.RecordFailedLoginAttemptAsync(id, 3));
        Assert.False((await repository.GetByContactIdAsync(_contact)).LockoutEnabled);
        // The fifth failure is expected to lock the account.
        Assert.True(await repository.RecordFailedLoginAttemptAsync(id, 4));
        var locked = await repository.GetByContactIdAsync(_contact);
        Assert.Equal(5, locked.AccessFailedCount);
        Assert.True(locked.LockoutEnabled);
        // The lockout is expected to last about 30 minutes, with a minute of margin on each side
        // for the time the test takes.
        Assert.InRange(locked.LockoutEndUtc!.Value, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
        // A call that passes a stale count of 3 is expected to fail and leave the count at 5.
        Assert.False(await repository.RecordFailedLoginAttemptAsync(id, 3));
        Assert.Equal(5, (await repository.GetByContactIdAsync(_contact)).AccessFailedCount);

        Assert.True(await repository.RecordSuccessfulLoginAsync(id));
        var unlocked = await repository.GetByContactIdAsync(_contact);
        // A successful login is expected to reset the count, the lock and the lock end, and to
        // count one login.
        Assert.Equal((0, false, null, 1), (unlocked.AccessFailedCount, unlocked.LockoutEnabled, unlocked.LockoutEndUtc, unlocked.LoginCount));
        Assert.NotNull(unlocked.LastLoginUtc);
        // Unlock is expected to report true even though the account is already unlocked.
        Assert.True(await repository.UnlockAccountAsync(id));
        // An unknown id is expected to report false.
        Assert.False(await repository.RecordSuccessfulLoginAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task A_mail_app_password_is_stored_as_a_mail_app_password_used_and_revoked()
    {
        var repository = new AuthCredentialsRepository(Db, Config);
        await repository.CreateAsync(new AuthCredentials { ContactId = _contact });
        // The password allows the imap and smtp protocols, which the repository is expected to
        // translate on storage.
        var password = new MailAppPassword
        {
            Id = "p1", HashedPassword = "hash", Label = "Phone", AllowedProtocols = ["imap", "smtp"],
            CreatedAt = DateTime.UtcNow, IsActive = true, CreatedByIp = "10.0.0.1"
        };

        Assert.True(await repository.AddMailAppPasswordAsync(_contact, password));
        var stored = await repository.GetByContactIdAsync(_contact);
        // Adding an app password is expected to switch on app password authentication for the
        // contact.
        Assert.True(stored.AllowAppPasswordAuth);
        var app = Assert.Single(stored.AppPasswords!);
        // The stored entry keeps its id and hash and is marked with the service type "mail".
        Assert.Equal(("p1", "hash", "mail"), (app.Id, app.HashedPassword, app.ServiceType));
        Assert.Equal(["imap", "smtp"], app.AllowedOperations!);
        // The test expects the two protocols to produce the scopes mail:read and mail:send, in
        // that order.
        Assert.Equal(["mail:read", "mail:send"], app.AllowedScopes!);
        // A contact without credentials is expected to be refused.
        Assert.False(await repository.AddMailAppPasswordAsync(DbObjectId.NewId(), password));

        var usedAt = DateTime.UtcNow;
        Assert.True(await repository.UpdateMailAppPasswordLastUsedAsync(_contact, "p1", usedAt, "10.0.0.2"));
        // This second use passes no IP, and the test expects it to overwrite the last IP with null
        // while still counting toward a usage count of 2.
        Assert.True(await repository.UpdateMailAppPasswordLastUsedAsync(_contact, "p1", usedAt));
        app = (await repository.GetByContactIdAsync(_contact)).AppPasswords!.Single();
        Assert.Equal(2, app.UsageCount);
        Assert.Null(app.LastUsedIp);
        Assert.NotNull(app.LastUsedAt);

        // An unknown password id is expected to report false and to change nothing.
        Assert.False(await repository.RevokeMailAppPasswordAsync(_contact, "other"));
        Assert.True(await repository.RevokeMailAppPasswordAsync(_contact, "p1"));
        // Revoking is expected to mark the entry inactive while keeping it in the list.
        Assert.False((await repository.GetByContactIdAsync(_contact)).AppPasswords!.Single().IsActive);
        Assert.False(await repository.UpdateMailAppPasswordLastUsedAsync(DbObjectId.NewId(), "p1", usedAt));
    }

    [Fact]
    public async Task Only_active_expired_mail_passwords_are_found_and_deactivated()
    {
        var repository = new AuthCredentialsRepository(Db, Config);
        await repository.CreateAsync(new AuthCredentials { ContactId = _contact });
        var fresh = DbObjectId.NewId();
        await repository.CreateAsync(new AuthCredentials { ContactId = fresh });
        var past = DateTime.UtcNow.AddDays(-1);
        // This contact holds one password that expired yesterday and one that expires tomorrow,
        // while the other contact's password has no expiry at all.
        await repository.AddMailAppPasswordAsync(_contact, new MailAppPassword { Id = "old", ExpiresAt = past, IsActive = true });
        await repository.AddMailAppPasswordAsync(_contact, new MailAppPassword { Id = "live", ExpiresAt = DateTime.UtcNow.AddDays(1), IsActive = true });
        await repository.AddMailAppPasswordAsync(fresh, new MailAppPassword { Id = "open", IsActive = true });

        // Only the contact with an expired, active password is expected to be found.
        Assert.Equal(_contact, Assert.Single(await repository.GetContactsWithExpiredAppPasswordsAsync()).ContactId);
        await repository.CleanupExpiredAppPasswordsAsync();

        var passwords = (await repository.GetByContactIdAsync(_contact)).AppPasswords!.ToDictionary(p => p.Id!, p => p.IsActive);
        // Cleanup is expected to deactivate only the expired password.
        Assert.Equal(new Dictionary<string, bool> { ["old"] = false, ["live"] = true }, passwords);
        // A password with no expiry is expected to stay active.
        Assert.True((await repository.GetByContactIdAsync(fresh)).AppPasswords!.Single().IsActive);
        // Once deactivated, the expired password no longer causes its contact to be found.
        Assert.Empty(await repository.GetContactsWithExpiredAppPasswordsAsync());
    }
}

public class ContactRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_a_contact_and_finds_it_by_query()
    {
        var repository = new ContactRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var created = await repository.CreateContactAsync(new Contact { Email = "ana@shop.test", OwnerMerchantId = merchant, Status = EntityStatus.Active });
        await repository.CreateContactAsync(new Contact { Email = "bo@shop.test", OwnerMerchantId = merchant });

        Assert.False(created.Id.IsNullOrEmpty());
        Assert.Equal(EntityStatus.Created, created.Status);
        var found = await repository.GetContactAsync(new ContactQuery { Email = "ana@shop.test" });
        Assert.Equal(created.Id, found!.Id);
        Assert.Equal(created.Id, (await repository.GetContactAsync(new ContactQuery { Id = created.Id, OwnerMerchantId = merchant }))!.Id);
        // The owner narrows the lookup, so a matching email under another merchant is expected to
        // return nothing.
        Assert.Null(await repository.GetContactAsync(new ContactQuery { Email = "ana@shop.test", OwnerMerchantId = DbObjectId.NewId() }));
    }

    [Fact]
    public async Task Create_with_an_id_keeps_its_status_and_save_sets_only_the_id()
    {
        var repository = new ContactRepository(Db, Config);
        var given = new Contact { Id = DbObjectId.NewId(), Email = "a@shop.test", Status = EntityStatus.Active };

        await repository.CreateContactAsync(given);
        given.Email = "b@shop.test";
        // A second create with the same id is expected to replace the document, keeping its Active
        // status and taking the new email.
        await repository.CreateContactAsync(given);
        var stored = await repository.GetContactAsync(new ContactQuery { Id = given.Id });
        Assert.Equal((EntityStatus.Active, "b@shop.test"), (stored!.Status, stored.Email));
        Assert.Equal(1, await Db.Contacts.CountAsync());

        // SaveAsync is expected to assign an id while keeping the given Pending status, unlike
        // CreateContactAsync.
        var saved = await repository.SaveAsync(new Contact { Email = "c@shop.test", Status = EntityStatus.Pending });
        Assert.False(saved.Id.IsNullOrEmpty());
        Assert.Equal(EntityStatus.Pending, (await repository.GetContactAsync(new ContactQuery { Email = "c@shop.test" }))!.Status);
    }
}

public class CustomerGroupRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Builds a group owned by this test's merchant unless another owner is given.
    /// </summary>
    private Tag<CustomerGroupData> Group(string name, string? description = null, DbObjectId? owner = null)
        => new() { Name = name, Description = description, OwnerMerchantId = owner ?? _merchant, TagData = new CustomerGroupData() };

    [Fact]
    public async Task Creates_finds_and_deletes_a_merchants_group()
    {
        var repository = new CustomerGroupRepository(Db, Config);
        var created = await repository.CreateAsync(Group("Wholesale"));

        // Creation is expected to mark the group Active.
        Assert.Equal(EntityStatus.Active, created.Status);
        Assert.Equal("Wholesale", (await repository.GetByIdAsync(created.Id, _merchant)).Name);
        Assert.Equal(created.Id, (await repository.GetByNameAsync("Wholesale", _merchant)).Id);
        // A delete scoped to another merchant is expected to fail and to leave the group in place.
        Assert.False(await repository.DeleteAsync(created.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteAsync(created.Id, _merchant));
        Assert.Null(await repository.GetByIdAsync(created.Id, _merchant));
    }

    [Fact]
    public async Task Lookups_see_only_the_given_merchants_groups()
    {
        var repository = new CustomerGroupRepository(Db, Config);
        var other = DbObjectId.NewId();
        var mine = await repository.CreateAsync(Group("VIP"));
        await repository.CreateAsync(Group("Retail"));
        // Both merchants hold a group named VIP, and every lookup is expected to keep the two
        // apart.
        var theirs = await repository.CreateAsync(Group("VIP", owner: other));

        // The names are sorted here because the test does not rely on the repository's order.
        Assert.Equal(["Retail", "VIP"], (await repository.GetByMerchantAsync(_merchant)).Select(g => g.Name).Order());
        Assert.Equal(theirs.Id, (await repository.GetByNameAsync("VIP", other)).Id);
        Assert.Equal(mine.Id, (await repository.GetByNameAsync("VIP", _merchant)).Id);
        Assert.Null(await repository.GetByIdAsync(theirs.Id, _merchant));
        Assert.Null(await repository.GetByNameAsync("Retail", other));
        Assert.Equal(2, await repository.CountAsync(_merchant));
    }

    [Fact]
    public async Task Search_matches_name_or_description_sorts_pages_and_counts()
    {
        var repository = new CustomerGroupRepository(Db, Config);
        await repository.CreateAsync(Group("Gold", "top buyers"));
        await repository.CreateAsync(Group("Silver"));
        await repository.CreateAsync(Group("Bronze", "buyers of old"));
        // The group named "Gold buyers" belongs to another merchant, so it is expected to stay out
        // of every search below.
        await repository.CreateAsync(Group("Gold buyers", owner: DbObjectId.NewId()));

        // "buyers" matches only descriptions here, and the descending order puts Gold before
        // Bronze.
        var found = await repository.SearchAsync(_merchant, "buyers", ascending: false);
        Assert.Equal(["Gold", "Bronze"], found.Select(g => g.Name));
        Assert.Equal(2, await repository.CountAsync(_merchant, "buyers"));
        // The default order runs ascending by name (Bronze, Gold, Silver), so skipping one leaves
        // Gold and Silver.
        Assert.Equal(["Gold", "Silver"], (await repository.SearchAsync(_merchant, skip: 1, limit: 5)).Select(g => g.Name));
        // Sorting descending on Description puts "top buyers" before "buyers of old".
        Assert.Equal(["top buyers", "buyers of old"], (await repository.SearchAsync(_merchant, "buyers", sortBy: "Description", ascending: false)).Select(g => g.Description));

        var tin = Group("Tin");
        tin.Status = EntityStatus.Inactive;
        // SaveAsync is expected to keep the Inactive status that creation would have replaced with
        // Active.
        await repository.SaveAsync(tin);
        // The isActive filter is expected to split the saved inactive group from the rest.
        Assert.Equal(["Bronze", "Gold", "Silver"], (await repository.SearchAsync(_merchant, isActive: true)).Select(g => g.Name));
        Assert.Equal(["Tin"], (await repository.SearchAsync(_merchant, isActive: false)).Select(g => g.Name));
        Assert.Equal(1, await repository.CountAsync(_merchant, isActive: false));
    }
}

public class CustomerRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Creates_finds_and_deletes_a_customer()
    {
        var repository = new CustomerRepository(Db, Config);
        // The customer was given Pending, and creation is expected to store it as Active.
        var created = await repository.CreateAsync(new Customer { Name = "Ana", PrimaryEmail = "ana@x.test", OwnerMerchantId = _merchant, Status = EntityStatus.Pending });

        Assert.Equal(EntityStatus.Active, created.Status);
        Assert.Equal("Ana", (await repository.GetByIdAsync(created.Id))!.Name);
        Assert.Equal(created.Id, (await repository.GetByEmailAsync("ana@x.test", _merchant))!.Id);
        Assert.Null(await repository.GetByEmailAsync("ana@x.test", DbObjectId.NewId()));
        Assert.Single(await repository.GetByMerchantAsync(_merchant));
        Assert.True(await repository.DeleteAsync(created.Id));
        // A second delete of the same id is expected to report false.
        Assert.False(await repository.DeleteAsync(created.Id));
    }

    [Fact]
    public async Task Search_filters_by_text_and_type_sorts_pages_and_counts()
    {
        var repository = new CustomerRepository(Db, Config);
        var start = DateTime.UtcNow;
        // Each customer is created a given number of minutes after start, which fixes the order of
        // the searches below.
        async Task Add(string name, string? city, CustomerBusinessType type, int minutes, DbObjectId? owner = null)
            => await repository.CreateAsync(new Customer
            {
                Name = name, City = city, BusinessType = type, OwnerMerchantId = owner ?? _merchant, CreatedOnUtc = start.AddMinutes(minutes)
            });
        await Add("Ana", "Porto", CustomerBusinessType.Individual, 1);
        await Add("Bo", "Lisbon", CustomerBusinessType.Business, 2);
        await Add("Cy", "Porto", CustomerBusinessType.Business, 3);
        // Di lives in Porto but belongs to another merchant, so every search below is expected to
        // leave it out.
        await Add("Di", "Porto", CustomerBusinessType.Business, 4, DbObjectId.NewId());

        // The default order is newest first, so Cy (at 3 minutes) comes before Ana (at 1 minute).
        Assert.Equal(["Cy", "Ana"], (await repository.SearchAsync(_merchant, "Porto")).Select(c => c.Name));
        Assert.Equal(["Bo", "Cy"], (await repository.SearchAsync(_merchant, businessType: CustomerBusinessType.Business, sortBy: "Name", ascending: true)).Select(c => c.Name));
        // In newest-first order (Cy, Bo, Ana), skip 1 with limit 1 leaves Bo.
        Assert.Equal(["Bo"], (await repository.SearchAsync(_merchant, skip: 1, limit: 1)).Select(c => c.Name));
        // Text and business type are expected to combine, leaving only Cy.
        Assert.Equal(1, await repository.CountAsync(_merchant, "Porto", CustomerBusinessType.Business));
        Assert.Equal(3, await repository.CountAsync(_merchant));
    }
}

public class MerchantRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_active_merchants_and_finds_only_active_ones()
    {
        var repository = new MerchantRepository(Db, Config);
        // The merchant was given Pending, and creation is expected to store it as Active.
        var created = await repository.CreateMerchantAsync(new Merchant { Name = "Acme", Status = EntityStatus.Pending });
        var closed = await repository.SaveAsync(new Merchant { Name = "Gone", Status = EntityStatus.Inactive });

        Assert.Equal(EntityStatus.Active, created!.Status);
        Assert.Equal("Acme", (await repository.GetMerchantAccountAsync(created.Id))!.Name);
        // The account lookup is expected to skip the inactive merchant that SaveAsync stored.
        Assert.Null(await repository.GetMerchantAccountAsync(closed.Id));
        Assert.Equal(["Acme"], (await repository.GetAllActiveMerchantsAsync()).Select(m => m.Name));
    }

    /// <summary>
    /// Seeds four merchants a day apart. "foods" appears in Alpha's name, in Beta's company and in
    /// Gamma's email, in different cases, and only Gamma is inactive.
    /// </summary>
    private async Task<MerchantRepository> SeedAsync()
    {
        var repository = new MerchantRepository(Db, Config);
        var day = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await repository.SaveAsync(new Merchant
        {
            Name = "Alpha Foods", CompanyName = "Alpha Ltd", Email = "hi@alpha.test", Tier = MerchantTier.Enterprise,
            MerchantType = MerchantType.Retailer, Industry = "Food", Status = EntityStatus.Active, CreatedOnUtc = day
        });
        await repository.SaveAsync(new Merchant
        {
            Name = "Beta Books", CompanyName = "FOODS & Co", Email = "beta@books.test", Tier = MerchantTier.Basic,
            MerchantType = MerchantType.Wholesaler, Industry = "Books", Status = EntityStatus.Active, CreatedOnUtc = day.AddDays(1),
            UpdatedOnUtc = day.AddDays(5)
        });
        await repository.SaveAsync(new Merchant
        {
            Name = "Gamma", Email = "sales@FOODS.test", Tier = MerchantTier.Professional, MerchantType = MerchantType.Retailer,
            Industry = "Food", Status = EntityStatus.Inactive, CreatedOnUtc = day.AddDays(2)
        });
        await repository.SaveAsync(new Merchant
        {
            Name = "Delta", Email = "d@delta.test", Tier = MerchantTier.Free, MerchantType = MerchantType.Marketplace,
            BusinessType = MerchantBusinessType.Company, Status = EntityStatus.Active, CreatedOnUtc = day.AddDays(3)
        });
        return repository;
    }

    private static List<string?> Names(MerchantCollection? merchants) => merchants!.Select(m => m.Name).ToList();

    [Fact]
    public async Task Free_text_search_ignores_case_across_name_company_and_email()
    {
        var repository = await SeedAsync();

        // Free text is expected to match case-insensitively across name, company and email, while
        // Delta matches none of them.
        var found = await repository.SearchMerchantsAsync(new MerchantQuery { Search = "fOoDs" });
        Assert.Equal(["Alpha Foods", "Beta Books", "Gamma"], Names(found));
        Assert.Equal(3, found!.TotalRecordsCount);
        // Adding the Active status is expected to drop the inactive Gamma.
        Assert.Equal(["Alpha Foods", "Beta Books"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Search = "FOODS", Status = EntityStatus.Active })));
    }

    [Fact]
    public async Task Field_filters_match_as_written_and_narrow_the_total_count()
    {
        var repository = await SeedAsync();
        var day = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Equal(["Alpha Foods"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Name = "Foods" })));
        // Field filters are expected to be case-sensitive, unlike free text, so "foods" finds
        // nothing by name.
        Assert.Empty(Names(await repository.SearchMerchantsAsync(new MerchantQuery { Name = "foods" })));
        Assert.Equal(["Beta Books"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { CompanyName = "FOODS" })));
        Assert.Equal(["Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Email = "@FOODS" })));
        Assert.Equal(["Alpha Foods", "Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { MerchantType = MerchantType.Retailer })));
        Assert.Equal(["Delta"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { BusinessType = MerchantBusinessType.Company })));
        Assert.Equal(["Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Industry = "Food", Tier = MerchantTier.Professional })));
        // Both bounds are expected to be inclusive, taking the merchants created on days 1 and 2.
        Assert.Equal(["Beta Books", "Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { CreatedOnUtcFrom = day.AddDays(1), CreatedOnUtcTo = day.AddDays(2) })));
        // Only Beta Books is expected to have an update date that falls in this range.
        Assert.Equal(["Beta Books"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { UpdatedOnUtcFrom = day, UpdatedOnUtcTo = day.AddDays(9) })));

        var food = await repository.SearchMerchantsAsync(new MerchantQuery { Industry = "Food", PageSize = 1 });
        Assert.Equal(["Alpha Foods"], Names(food));
        // The total counts both Food merchants, even though the page holds only one.
        Assert.Equal(2, food!.TotalRecordsCount);
    }

    [Fact]
    public async Task Sorts_by_the_named_field_and_direction_and_pages_from_zero()
    {
        var repository = await SeedAsync();

        // Without a sort, the order is expected to run ascending by name.
        Assert.Equal(["Alpha Foods", "Beta Books", "Delta", "Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery())));
        // The expected order by tier descending is Enterprise, Professional, Basic, Free.
        Assert.Equal(["Alpha Foods", "Gamma", "Beta Books", "Delta"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Sort = "Tier desc" })));
        // Field names in Sort are expected to match whatever their case, and here the newest
        // merchant comes first.
        Assert.Equal(["Delta", "Gamma", "Beta Books", "Alpha Foods"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Sort = "createdOnUtc desc" })));
        // An unknown field is expected to fall back to the default name order.
        Assert.Equal(["Alpha Foods", "Beta Books", "Delta", "Gamma"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { Sort = "region desc" })));

        // Ascending emails run beta, d, hi, sales, so page 1 of size 3 holds only Gamma.
        var query = new MerchantQuery { Sort = "email asc", PageIndex = 1, PageSize = 3 };
        var page = await repository.SearchMerchantsAsync(query);
        Assert.Equal(["Gamma"], Names(page));
        Assert.Equal(4, page!.TotalRecordsCount);
        // A negative page index is expected to read as the first page.
        Assert.Equal(["Alpha Foods"], Names(await repository.SearchMerchantsAsync(new MerchantQuery { PageIndex = -3, PageSize = 1 })));
    }
}

public class SocialIdentityRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _contact = DbObjectId.NewId();

    [Fact]
    public async Task Links_finds_and_unlinks_an_identity()
    {
        var repository = new SocialIdentityRepository(Db, Config);
        var linked = await repository.CreateAsync(new SocialIdentity
        {
            ContactId = _contact, Provider = SocialProvider.Google, ProviderUserId = "g-1", Email = "ana@mail.test"
        });

        // A new link is expected to be active.
        Assert.True(linked.IsActive);
        Assert.Equal(linked.Id, (await repository.GetByProviderUserIdAsync(SocialProvider.Google, "g-1")).Id);
        Assert.Equal(linked.Id, (await repository.GetByContactAndProviderAsync(_contact, SocialProvider.Google)).Id);
        Assert.Equal(linked.Id, (await repository.GetByProviderEmailAsync(SocialProvider.Google, "ana@mail.test")).Id);
        // The same provider user id under another provider is expected not to match.
        Assert.Null(await repository.GetByProviderUserIdAsync(SocialProvider.Apple, "g-1"));
        Assert.True(await repository.IsEmailLinkedAsync("ana@mail.test"));

        Assert.True(await repository.DeactivateAsync(linked.Id));
        // Deactivating an inactive identity is expected to report false.
        Assert.False(await repository.DeactivateAsync(linked.Id));
        // Contact lookups and email checks are expected to see only active identities.
        Assert.Empty(await repository.GetByContactIdAsync(_contact));
        Assert.False(await repository.IsEmailLinkedAsync("ana@mail.test"));
    }

    [Fact]
    public async Task Tokens_and_last_use_are_updated_and_expired_tokens_found()
    {
        var repository = new SocialIdentityRepository(Db, Config);
        var linked = await repository.CreateAsync(new SocialIdentity { ContactId = _contact, Provider = SocialProvider.Facebook });
        var other = await repository.CreateAsync(new SocialIdentity { ContactId = _contact, Provider = SocialProvider.Apple });
        var before = (await repository.GetByContactAndProviderAsync(_contact, SocialProvider.Apple)).LastUsedUtc;

        await repository.UpdateTokensAsync(linked.Id, "access", "refresh", DateTime.UtcNow.AddMinutes(-5));
        await repository.UpdateTokensAsync(other.Id, "access", "refresh", DateTime.UtcNow.AddMinutes(5));
        // The delay makes the new last-used time strictly later than the one read before.
        await Task.Delay(5);
        await repository.UpdateLastUsedAsync(other.Id);

        var stored = await repository.GetByContactAndProviderAsync(_contact, SocialProvider.Facebook);
        Assert.Equal(("access", "refresh"), (stored.AccessToken, stored.RefreshToken));
        Assert.True((await repository.GetByContactAndProviderAsync(_contact, SocialProvider.Apple)).LastUsedUtc > before);
        // Only the Facebook tokens, which expired five minutes ago, are expected to count as
        // expired.
        Assert.Equal(linked.Id, Assert.Single(await repository.GetExpiredTokensAsync()).Id);
        Assert.Equal(2, (await repository.GetByContactIdAsync(_contact)).Count);

        Assert.True(await repository.DeactivateByContactAndProviderAsync(_contact, SocialProvider.Facebook));
        // Once deactivated, the Facebook identity is expected to drop out of the expired list.
        Assert.Empty(await repository.GetExpiredTokensAsync());
    }
}

public class LegacyUserRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Finds_a_legacy_user_by_email_or_username()
    {
        // The legacy user is inserted directly through a query on Db, bypassing the repository.
        await Db.GetQuery<LegacyUser>().InsertAsync(new LegacyUser { Email = "old@mail.test", Username = "olduser" });
        var repository = new LegacyUserRepository(Db, Config);

        Assert.Equal("olduser", (await repository.GetLegacyUserByEmailAsync("old@mail.test"))!.Username);
        Assert.Equal("old@mail.test", (await repository.GetLegacyUserByUsernameAsync("olduser"))!.Email);
        Assert.NotNull(await repository.GetLegacyUserByEmailOrUsernameAsync("olduser"));
        Assert.NotNull(await repository.GetLegacyUserByEmailOrUsernameAsync("old@mail.test"));
        // The lookup is expected to be case-sensitive, so "OLDUSER" finds nothing.
        Assert.Null(await repository.GetLegacyUserByEmailOrUsernameAsync("OLDUSER"));
    }
}
