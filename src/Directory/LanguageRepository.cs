/*
 * Lists active languages, optionally narrowed to names containing the query's keywords. They are
 * sorted by name and fetched whole into a LanguageCollection, without paging.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Directory;
public class LanguageRepository : PlatformDbRepository
{
    public LanguageRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig) : base(dbCentre, appConfig) { }
    public async Task<LanguageCollection> GetLanguagesAsync(LanguageQuery languageQuery)
    {
        var languages = DbCentre.Languages.Where(l => l.Status == RecordStatus.Active);

        if (languageQuery.NameKeywords.IsNotNullOrEmpty())
        {
            // This is a substring match on Name, so "Eng" matches "English".
            languages = languages.Where(l => l.Name.Contains(languageQuery.NameKeywords));
        }

        var sort = languageQuery.Sort.IsNullOrEmpty() ? "name asc" : languageQuery.Sort;
        var sortSegments = sort.Split(' ');
        var sortBy = sortSegments[0];
        // Any occurrence of "desc" in the string selects descending. A sort field other than name
        // is ignored, and the list falls back to name ascending.
        var sortForward = !sort.Contains("desc");
        if (sortBy == "name")
        {
            languages = sortForward
                ? languages.OrderBy(l => l.Name)
                : languages.OrderByDescending(l => l.Name);
        }
        else
        {
            languages = languages.OrderBy(l => l.Name);
        }

        var languageResult = await languages.FetchAsync<Language, LanguageCollection>(false);
        // The fetched languages are copied into a new LanguageCollection, which is returned.
        var collection = new LanguageCollection();
        collection.AddRange(languageResult);
        return collection;
    }
}
