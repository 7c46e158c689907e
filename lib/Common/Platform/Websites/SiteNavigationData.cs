using TorroZo.Common.Platform.Directory;

namespace TorroZo.Common.Platform.Websites;

/// <summary>What a category of a site's navigation menu carries: its label and where it leads.</summary>
// Menus are kept apart from the category trees of other kinds, which share "category_trees".
[TorroZo.Restme.MongoDb.DbCollection("site_navigation_items")]
public class SiteNavigationData : CategoryData
{
    public string? Title { get; set; }

    public string? Url { get; set; }
}
