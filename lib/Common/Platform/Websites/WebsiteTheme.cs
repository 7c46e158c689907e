namespace TorroZo.Common.Platform.Websites;

/// <summary>A look that sites can use; only Published themes are handed out.</summary>
public class WebsiteTheme
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public WebsiteThemeStatus Status { get; set; }
}

public enum WebsiteThemeStatus
{
    Draft = 0,
    Published = 10,
    Retired = 20
}
