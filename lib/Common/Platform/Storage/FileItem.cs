namespace TorroZo.Common.Platform.Storage;

/// <summary>
/// A file a merchant stored: its name and size, and the path its content is kept at in the
/// storage (IAppConfig.Storage).
/// </summary>
public class FileItem
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public string? ContentType { get; set; }

    public long FileSize { get; set; }

    public StorageType StorageType { get; set; }

    public string? DirectAccessPath { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime LastTimeModifiedUtc { get; set; }
}

/// <summary>One page (PageIndex from zero) of a merchant's files of one storage type.</summary>
public class FileItemQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }

    public StorageType StorageType { get; set; }
}

public class FileItemCollection : EntityCollection<FileItem>
{
}

public enum StorageType
{
    Public,
    Private
}
