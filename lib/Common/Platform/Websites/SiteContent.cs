namespace TorroZo.Common.Platform.Websites;

/// <summary>A piece of content (a page, a block) of a site; only Alive content is read.</summary>
public class SiteContent
{
    public DbObjectId Id { get; set; }

    public DbObjectId SiteId { get; set; }

    public string? Title { get; set; }

    public string? Body { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
