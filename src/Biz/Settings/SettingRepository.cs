/*
 * Stores and retrieves Setting documents in the "settings" collection through DbCentre: lookup by
 * id or key, paged listing, upsert by key, bulk insert and delete by id. Every method catches any
 * exception, logs it through AppConfig with the id, key or page involved, and returns a fallback
 * instead of rethrowing: null for lookups and upserts, an empty list for listing and bulk
 * creation, false for deletion.
 */
using TorroZo.Biz.Settings;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Data.Platform.Biz.Settings;

public class  SettingRepository : PlatformDbRepository<PlatformDb>, ISettingRepository
{
    public SettingRepository(PlatformDb dbCentre, Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<TorroZo.Biz.Settings.Setting?> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre.GetMongoDbCollection<Setting>("settings")
                .FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error fetching setting by id: {Id}", id);
            return null;
        }
    }

    public async Task<Setting?> GetByKeyAsync(string key)
    {
        try
        {
            return await DbCentre.GetMongoDbCollection<Setting>("settings")
                .FindOneAsync(e => e.Key == key);
        }
        catch (Exception exception)
        {
            AppConfig.LogError( exception, "Error fetching setting by key: {Key}", key);
            return null;
        }
    }

    public async Task<List<Setting>> ListAsync(int page = 1, int pageSize = 20, string? category = null)
    {
        try
        {
            // All settings are loaded into memory, so the category filter and paging below run in
            // LINQ, not in the database.
            var settings = (await DbCentre.GetMongoDbCollection<Setting>("settings")
                .FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(category))
            {
                // The category comparison ignores case, so "Email" and "email" select the same
                // settings.
                settings = settings.Where(e => e.Category.Equals(category, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Pages are 1-based: page 3 with pageSize 20 gives skip 40 and returns items 41 to 60;
            // a negative skip from page 0 skips nothing.
            var skip = (page - 1) * pageSize;
            return settings.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception exception)
        {
            AppConfig.LogError( exception, "Error listing settings: page={Page}, category={Category}", page, category);
            return new List<Setting>();
        }
    }

    public async Task<Setting?> UpsertAsync(string key, Setting setting)
    {
        try
        {
            var existing = await DbCentre.GetMongoDbCollection<Setting>("settings")
                .FindOneAsync(e => e.Key == key);

            if (existing != null)
            {
                // Copying the stored Id makes the replace overwrite the existing document rather
                // than create a second one with the same key.
                setting.Id = existing.Id; // Preserve the original ID
                await DbCentre.GetMongoDbCollection<Setting>("settings")
                    .ReplaceOneAsync(e => e.Id == existing.Id, setting);
            }
            else
            {
                await DbCentre.GetMongoDbCollection<Setting>("settings").InsertOneAsync(setting);
            }

            return setting;
        }
        catch (Exception exception)
        {
            AppConfig.LogError( exception, "Error upserting setting: {Key}", key);
            return null;
        }
    }

    public async Task<List<Setting>> CreateAsync(List<Setting> settings)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Setting>("settings");
            // Inserts run one at a time; if one fails partway, earlier settings stay stored yet
            // the caller receives an empty list.
            foreach (var setting in settings)
            {
                await  collection.InsertOneAsync(setting);
            }

            return settings;
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error creating settings in bulk", new object[0] { });
            return new List<Setting>();
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Setting>("settings")
                .DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // True means no exception occurred, not that a document with this id existed.
            return true;
        }
        catch (Exception exception)
        {
            AppConfig.LogError( exception, "Error deleting setting: {Id}", id);
            return false;
        }
    }
}
