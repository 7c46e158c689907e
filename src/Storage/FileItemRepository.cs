/*
 * Reads and writes file item records in the platform database, finding legacy records by a numeric
 * id and current records by object id. Listing and path lookup are scoped to one owner merchant
 * and storage type, and they leave out deleted records. Create and update can post the stream to
 * the configured storage client at the item's direct access path before the record is written.
 * Missing or invalid input returns null or an empty collection instead of querying.
 */
using TorroZo.Common.Platform.Storage;
using TorroZo.Common.Platform.Old.Storage;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme;
using TorroZo.Restme.MongoDb;
using TorroZo.Web;


#pragma warning  disable CS8625

namespace TorroZo.Data.Platform.Storage;

public class FileItemRepository(PlatformDb dbCentre, IAppConfig appConfig)
    : PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<LegacyFileItem?> GetFileItemAsync(long fileItemId)
    {
        // Ids of zero or below return null without a database round trip.
        if (fileItemId <= 0)
        {
            return null;
        }

        return await DbCentre.LegacyFileItems
                             .Where(fi => fi.LegacyId == fileItemId)
                             .FetchAsync();
    }

    public async Task<DbObjectId?> GetFileItemIdAsync(long fileItemId)
    {
        if (fileItemId <= 0)
        {
            return null;
        }

        return await DbCentre.LegacyFileItems
                             .Where(fi => fi.LegacyId == fileItemId)
                             .Select(fi => fi.Id)
                             .FetchAsync();
    }

    public async Task<FileItem?> GetFileItemAsync(DbObjectId id)
    {
        if (id.IsEmpty)
        {
            return null;
        }

        return await DbCentre.FileItems
                             .Where(fi => fi.Id == id)
                             .FetchAsync();
    }

    public async Task<FileItemCollection> GetFileItemsAsync(FileItemQuery query)
    {
        // A null query or a missing owner merchant yields an empty collection, so a listing is
        // never unscoped.
        if (query?.OwnerMerchantId.IsNullOrEmpty() ?? true)
        {
            return new FileItemCollection();
        }

        // Results are newest first, and the page index starts at zero: PageIndex 2 with PageSize
        // 20 skips 40 items and takes the next 20.
        var items = await DbCentre.FileItems
                                  .Where(fi => fi.OwnerMerchantId == query.OwnerMerchantId)
                                  .Where(fi => fi.StorageType == query.StorageType)
                                  .Where(fi => fi.Status != EntityStatus.Deleted)
                                  .OrderByDescending(fi => fi.CreatedOnUtc)
                                  .Skip(query.PageIndex * query.PageSize)
                                  .Take(query.PageSize)
                                  .ToListAsync();
        var results = new FileItemCollection();
        results.AddRange(items);
        return results;
    }

    public async Task<FileItem?> GetFileItemByPathAsync(DbObjectId merchantId, StorageType storageType,
                                                        string directAccessPath)
    {
        if (merchantId.IsNullOrEmpty() || string.IsNullOrEmpty(directAccessPath))
        {
            return null;
        }

        return await DbCentre.FileItems
                             .Where(fi => fi.OwnerMerchantId == merchantId)
                             .Where(fi => fi.StorageType == storageType)
                             .Where(fi => fi.DirectAccessPath == directAccessPath)
                             .Where(fi => fi.Status != EntityStatus.Deleted)
                             .FetchAsync();
    }

    public async Task<FileItem?> CreateFileItemAsync(FileItem? newFileItem, Stream? data)
    {
        // A null stream passes this check, because the lifted comparison null <= 0 is false. A
        // zero-length stream, a missing name or a non-positive FileSize returns null. A null item
        // is caught by the name test before FileSize is read.
        if (data?.Length <= 0 || string.IsNullOrEmpty(newFileItem?.Name) || newFileItem.FileSize <= 0)
        {
            return null;
        }

        // The caller's id, timestamps and status are overwritten, so every created item starts
        // Active with a fresh id.
        newFileItem.Id = DbObjectId.NewId();
        newFileItem.CreatedOnUtc = DateTime.UtcNow;
        newFileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        newFileItem.Status = EntityStatus.Active;
        var storageClient = AppConfig.Storage;
        // With no storage client or no direct access path, the upload is skipped but the record is
        // still inserted.
        if (storageClient is not null && !string.IsNullOrEmpty(newFileItem.DirectAccessPath))
        {
            await storageClient.PostAsync<Stream>(newFileItem.DirectAccessPath, data);
        }

        await DbCentre.FileItems.InsertOneAsync(newFileItem);
        return newFileItem;
    }

    public async Task<FileItem?> UpdateFileItemAsync(FileItem? fileItem, Stream? data = default)
    {
        if(fileItem is null) return null;
        fileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        // With a null or empty stream, only the modification time changes, and stored content and
        // FileSize are left as they were.
        if (data?.Length > 0)
        {
            var storageClient = AppConfig.Storage;
            if (storageClient is not null && !string.IsNullOrEmpty(fileItem.DirectAccessPath))
            {
                await storageClient.PostAsync<Stream>(fileItem.DirectAccessPath, data);
                // FileSize is taken from the stream only after it has been posted.
                fileItem.FileSize = data.Length;
            }
        }

        if (fileItem.Id != DbObjectId.Empty)
            await DbCentre.FileItems
                          .ReplaceAsync(fileItem, false);
        else
        {
            // An item with no id gets a new one, and ReplaceAsync is called with true rather than
            // false.
            fileItem.Id = DbObjectId.NewId();
            await DbCentre.FileItems
                          .ReplaceAsync(fileItem, true);
        }

        return fileItem;
    }
}
