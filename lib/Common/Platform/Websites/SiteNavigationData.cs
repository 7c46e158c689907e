using TorroZo.Common.Platform.Directory;

namespace TorroZo.Common.Platform.Websites;

/// <summary>What a category of a site's navigation menu carries: its label and where it leads.</summary>
public class SiteNavigationData : CategoryData
{
    public string? Title { get; set; }

    public string? Url { get; set; }
}
