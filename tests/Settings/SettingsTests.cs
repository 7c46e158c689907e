/*
 * Tests the settings repository: bulk creation, lookup by key and by id, listing by category or by
 * page, deletion, and an upsert keyed on the setting key. Ids are passed to the repository as
 * strings.
 */
using TorroZo.Biz.Settings;
using TorroZo.Data.Platform.Biz.Settings;

namespace TorroZo.Data.Platform.Tests.Settings;

public class SettingRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_lists_by_category_and_deletes_settings()
    {
        ISettingRepository repository = new SettingRepository(Db, Config);
        var created = await repository.CreateAsync(new List<Setting>
        {
            new() { Key = "mail.host", Value = "smtp.test", Category = "Mail" },
            new() { Key = "mail.port", Value = "25", Category = "Mail" },
            new() { Key = "shop.name", Value = "Acme", Category = "Shop" }
        });

        Assert.Equal(3, created.Count);
        Assert.Equal("25", (await repository.GetByKeyAsync("mail.port"))!.Value);
        // The category filter matches Mail when given as mail, so it ignores case.
        Assert.Equal(2, (await repository.ListAsync(category: "mail")).Count);
        // Page 2 with a size of 2 holds only the third setting, so pages count from one.
        Assert.Equal("shop.name", Assert.Single(await repository.ListAsync(2, 2)).Key);
        Assert.True(await repository.DeleteAsync(created[0].Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(created[0].Id.ToString()));
        // A string that is not a valid id gives null rather than an exception.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
    }

    [Fact]
    public async Task Upsert_inserts_a_new_key_then_replaces_it_in_place()
    {
        var repository = new SettingRepository(Db, Config);

        var inserted = await repository.UpsertAsync("theme", new Setting { Key = "theme", Value = "light", Category = "Shop" });
        // The same key replaces the stored value in place and keeps the id from the first insert.
        var replaced = await repository.UpsertAsync("theme", new Setting { Key = "theme", Value = "dark", Category = "Shop" });

        Assert.Equal(inserted!.Id, replaced!.Id);
        var stored = Assert.Single(await repository.ListAsync());
        Assert.Equal("dark", stored.Value);
        Assert.Equal(inserted.Id, stored.Id);
    }
}
