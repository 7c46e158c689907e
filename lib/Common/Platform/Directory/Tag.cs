namespace TorroZo.Common.Platform.Directory;

/// <summary>
/// A named label that a merchant owns (a customer group, a brand, a product tag); TagData carries
/// what the kind of tag adds. Each kind is kept in the collection that its TagData class names
/// with [DbCollection].
/// </summary>
public class Tag<T>
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public EntityStatus Status { get; set; }

    public T? TagData { get; set; }
}

public class TagCollection<T> : EntityCollection<Tag<T>>
{
}
