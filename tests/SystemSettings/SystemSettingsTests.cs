/*
 * Checks that SystemSettingRepository.SaveAsync inserts new settings and updates one that is
 * already stored. Lookups by key, category and search text then see the saved state, and a deleted
 * setting can no longer be found by its key.
 */
using TorroZo.Common.Platform.System;
using TorroZo.Data.Platform.SystemSettings;

namespace TorroZo.Data.Platform.Tests.SystemSettings;

public class SystemSettingRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Saves_settings_and_finds_them_by_key_category_and_search()
    {
        var repository = new SystemSettingRepository(Db, Config);
        var smtp = await repository.SaveAsync(new SystemSetting { Key = "mail.smtp.host", Category = "mail", Value = "localhost" });
        await repository.SaveAsync(new SystemSetting { Key = "mail.from", Category = "mail" });
        await repository.SaveAsync(new SystemSetting { Key = "site.name", Category = "site" });
        smtp.Value = "mail.local";
        // Saving the returned object again updates its row instead of adding one; the listing
        // below still holds three keys.
        await repository.SaveAsync(smtp);

        // All settings come back ordered by key.
        Assert.Equal(new[] { "mail.from", "mail.smtp.host", "site.name" }, (await repository.GetAllSettingsAsync()).Select(s => s.Key));
        Assert.Equal("mail.local", (await repository.GetSettingByKeyAsync("mail.smtp.host"))!.Value);
        Assert.Equal(2, (await repository.GetSettingsByCategoryAsync("mail")).Count);
        // Search "smtp" matches only mail.smtp.host.
        Assert.Equal(new[] { "mail.smtp.host" }, (await repository.SearchSettingsAsync("smtp")).Select(s => s.Key));
        Assert.True(await repository.DeleteAsync(smtp.Id));
        // A second delete of the same id reports false.
        Assert.False(await repository.DeleteAsync(smtp.Id));
        Assert.Null(await repository.GetSettingByKeyAsync("mail.smtp.host"));
    }
}
