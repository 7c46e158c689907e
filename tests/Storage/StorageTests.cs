using System.Text;
using TorroZo.Common.Platform.Old.Storage;
using TorroZo.Common.Platform.Storage;
using TorroZo.Data.Platform.Storage;
using TorroZo.Web;

namespace TorroZo.Data.Platform.Tests.Storage;

public sealed class FileItemRepositoryTests(StandIn standIn) : DbTest(standIn), IDisposable
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    /// <summary>
    /// Each test instance gets its own temporary root, which Dispose deletes recursively after the
    /// test.
    /// </summary>
    private readonly string _root = System.IO.Directory.CreateTempSubdirectory("file-items-").FullName;

    public void Dispose() => System.IO.Directory.Delete(_root, true);

    private static MemoryStream Content(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Stores_a_files_content_and_record_and_lists_a_merchants_files()
    {
        var storage = new FileSystemStorageClient(_root);
        // The storage client is set on the config before the repository is built from that config.
        Config.Storage = storage;
        var repository = new FileItemRepository(Db, Config);
        // Status is passed as Deleted, yet the check below expects Active, so creation sets the
        // status itself; StorageType is left unset, and the path lookups below find the item as
        // Public.
        var logo = await repository.CreateFileItemAsync(new FileItem
        {
            OwnerMerchantId = _merchant, Name = "logo.png", FileSize = 4, DirectAccessPath = "m1/logo.png", Status = EntityStatus.Deleted
        }, Content("logo"));
        // A null content stream still yields a stored record.
        var notes = await repository.CreateFileItemAsync(new FileItem
        {
            OwnerMerchantId = _merchant, Name = "notes.txt", FileSize = 1, StorageType = StorageType.Private
        }, null);

        Assert.Equal("logo", await File.ReadAllTextAsync(storage.PathOf("m1/logo.png")));
        Assert.Equal(EntityStatus.Active, (await repository.GetFileItemAsync(logo!.Id))!.Status);
        Assert.Equal(logo.Id, (await repository.GetFileItemByPathAsync(_merchant, StorageType.Public, "m1/logo.png"))!.Id);
        // The same path under Private finds nothing, so the path lookup also matches the storage
        // type.
        Assert.Null(await repository.GetFileItemByPathAsync(_merchant, StorageType.Private, "m1/logo.png"));
        // The owner-only query returns the logo but not the Private notes, so a query without a
        // storage type matches only Public items.
        Assert.Equal(logo.Id, Assert.Single(await repository.GetFileItemsAsync(new FileItemQuery { OwnerMerchantId = _merchant, PageSize = 10 })).Id);
        Assert.Equal(notes!.Id, Assert.Single(await repository.GetFileItemsAsync(new FileItemQuery
        {
            OwnerMerchantId = _merchant, StorageType = StorageType.Private, PageSize = 10
        })).Id);
        // With no owner set the query returns nothing, although two items exist.
        Assert.Empty(await repository.GetFileItemsAsync(new FileItemQuery { PageSize = 10 }));
        // An empty content stream makes creation return null.
        Assert.Null(await repository.CreateFileItemAsync(new FileItem { Name = "empty", FileSize = 1 }, new MemoryStream()));
        Assert.Null(await repository.GetFileItemAsync(DbObjectId.Empty));

        await repository.UpdateFileItemAsync(logo, Content("new logo"));
        Assert.Equal("new logo", await File.ReadAllTextAsync(storage.PathOf("m1/logo.png")));
        // FileSize is taken from the new content: "new logo" is 8 UTF-8 bytes, replacing the 4
        // given at creation.
        Assert.Equal(8, (await repository.GetFileItemAsync(logo.Id))!.FileSize);
        logo.Status = EntityStatus.Deleted;
        await repository.UpdateFileItemAsync(logo);
        // After the item is saved as Deleted without content, it drops out of the owner's listing.
        Assert.Empty(await repository.GetFileItemsAsync(new FileItemQuery { OwnerMerchantId = _merchant, PageSize = 10 }));
    }

    [Fact]
    public async Task Maps_a_legacy_numeric_id_to_its_file_item()
    {
        var legacy = new LegacyFileItem { Id = DbObjectId.NewId(), LegacyId = 42, Name = "old.pdf" };
        await Db.LegacyFileItems.InsertAsync(legacy);
        var repository = new FileItemRepository(Db, Config);

        Assert.Equal("old.pdf", (await repository.GetFileItemAsync(42))!.Name);
        Assert.Equal(legacy.Id, await repository.GetFileItemIdAsync(42));
        // Zero, negative and unknown legacy ids all give null.
        Assert.Null(await repository.GetFileItemAsync(0));
        Assert.Null(await repository.GetFileItemIdAsync(-1));
        Assert.Null(await repository.GetFileItemIdAsync(7));
    }
}
