namespace TorroZo.Common.Platform.Websites;

/// <summary>A route of a site: the URL expression that leads to one of its pages.</summary>
public class Permalink
{
    public DbObjectId Id { get; set; }

    public DbObjectId? WebsiteId { get; set; }

    public string? UrlExpression { get; set; }

    public string? Target { get; set; }
}

public class PermalinkQuery : EntityQuery
{
    public DbObjectId? WebsiteId { get; set; }

    public string? UrlExpression { get; set; }
}

public class PermalinkCollection : EntityCollection<Permalink>
{
}
