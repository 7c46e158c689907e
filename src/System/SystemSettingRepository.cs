/*
 * Reads, saves and deletes system settings in the platform database's SystemSettings collection.
 * Each list query sorts its results by Key. Lookups filter on an exact key, a category, or a
 * substring of the key.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.System;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.SystemSettings;

public class SystemSettingRepository : PlatformDbRepository
{
    public SystemSettingRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    public async Task<List<SystemSetting>> GetAllSettingsAsync()
    {
        return await DbCentre.SystemSettings
                             .OrderBy(s => s.Key)
                             .FetchAsync();
    }

    /// <summary>
    /// Filters on an exact Key match; the nullable return type allows for no setting having that
    /// key.
    /// </summary>
    public async Task<SystemSetting?> GetSettingByKeyAsync(string key)
    {
        return await DbCentre.SystemSettings
                             .Where(s => s.Key == key)
                             .FetchAsync();
    }

    public async Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category)
    {
        return await DbCentre.SystemSettings
                             .Where(s => s.Category == category)
                             .OrderBy(s => s.Key)
                             .FetchAsync();
    }

    /// <summary>
    /// Matches settings whose Key contains the term anywhere, not only at the start; Category is
    /// not searched.
    /// </summary>
    public async Task<List<SystemSetting>> SearchSettingsAsync(string searchTerm)
    {
        return await DbCentre.SystemSettings
                             .Where(s => s.Key.Contains(searchTerm))
                             .OrderBy(s => s.Key)
                             .FetchAsync();
    }

    public async Task<SystemSetting> SaveAsync(SystemSetting setting)
    {
        await DbCentre.SystemSettings.ReplaceAsync(setting, true);
        // Hands back the same object that was passed in, not a copy read again from the database.
        return setting;
    }

    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        var result = await DbCentre.SystemSettings
                                   .Where(s => s.Id == id)
                                   .DeleteAsync();
        // True only when at least one document with this id was removed; false means nothing
        // matched.
        return result.DeletedCount > 0;
    }
}
