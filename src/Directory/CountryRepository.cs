/*
 * Reads country records from the platform database: a paged, name-sorted listing of active
 * countries and a single lookup by id, both querying the Countries set exposed by the base
 * repository.
 */
using TorroZo;
using TorroZo.Common;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Directory;

public class CountryRepository : PlatformDbRepository
{
     public CountryRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
     {
     }

     public async Task<CountryCollection> GetCountriesAsync(CountryQuery countryQuery)
     {
          var countriesQuery = DbCentre.Countries.Where(c => c.Status == CommonRecordStatus.Active);

          // A null or empty Sort falls back to ascending by name.
          var sortKey = countryQuery!.Sort.IsNullOrEmpty() ? "name asc" : countryQuery.Sort;

          // The field is the text before the first space, and descending is chosen if "desc"
          // appears anywhere, so "name desc" sorts Z to A.
          var sortField = sortKey!.Split(' ')[0];
          var bIsDesc   = sortKey.Contains("desc");
          if (sortField == "name")
          {
               countriesQuery = bIsDesc
                    ? countriesQuery.OrderByDescending(c => c.Name)
                    : countriesQuery.OrderBy(c => c.Name);
          }
          else
          {
               // Any other sort field still orders ascending by name.
               countriesQuery = countriesQuery.OrderBy(c => c.Name);
          }

          // PageIndex is zero-based: index 2 with size 20 skips 40 records and returns the 41st to
          // 60th.
          var countries = await countriesQuery.Skip(countryQuery.PageIndex * countryQuery.PageSize)
                                              .Take(countryQuery.PageSize)
                                              .ToListAsync();

          var countryCollection = new CountryCollection();
          countryCollection.AddRange(countries);
          return countryCollection;

     }

     public async Task<Country?> GetCountryByIdAsync(DbObjectId countryId)
     {
          // An empty id returns null without querying.
          if (countryId.IsNullOrEmpty())
               return null;

          // Unlike the listing, this lookup does not filter by active status.
          return await DbCentre.Countries.Where(c => c.Id == countryId).FetchAsync();

     }
}
