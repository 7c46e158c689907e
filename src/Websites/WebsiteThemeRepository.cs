using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Data.Platform.Websites;
using TorroZo.Restme.MongoDb;


// ReSharper disable once CheckNamespace -- managed with namespace group option in project options
namespace TorroZo.Data.Platform.Websites;

public class WebsiteThemeRepository(PlatformDb dbCentre, IAppConfig appConfig)
    : PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<WebsiteTheme?> GetThemeAsync(DbObjectId themeId)
    {
        // Empty ids fail fast instead of querying.
        if (themeId.IsNullOrEmpty()) throw new ArgumentException("invalid theme id", nameof(themeId));

        // Only Published themes are returned; any other status yields null, the
        // same as a missing id, so callers cannot tell the two apart.
        return await DbCentre.SiteThemes
                             .Where(st => st.Id == themeId && st.Status == WebsiteThemeStatus.Published)
                             .FetchAsync();
    }
}
