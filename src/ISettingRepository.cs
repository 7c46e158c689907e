/*
 * Declares asynchronous settings storage, readable by id or key and listable by category.
 */
using TorroZo.Biz.Settings;

namespace TorroZo.Data.Platform;

public interface ISettingRepository
{
    Task<Setting?> GetByIdAsync(string id);
    Task<Setting?> GetByKeyAsync(string key);
    Task<List<Setting>> ListAsync(int page = 1, int pageSize = 20, string? category = null);
    /// <summary>
    /// Writes by key rather than id, while CreateAsync takes and returns a batch.
    /// </summary>
    Task<Setting> UpsertAsync(string key, Setting setting);
    Task<List<Setting>> CreateAsync(List<Setting> settings);
    Task<bool> DeleteAsync(string id);
}
