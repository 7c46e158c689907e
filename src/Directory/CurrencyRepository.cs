/*
 * Reads active currencies from the platform database for three listing views. Each method builds a
 * filtered, name-sorted, paged query and copies the result into a new CurrencyCollection. The
 * methods differ only in filtering and in how they read the sort string. The general and account
 * lists are narrowed to the query's merchant when one is given, while the site list also admits
 * system-defined currencies.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;
namespace TorroZo.Data.Platform.Directory;
public class CurrencyRepository : PlatformDbRepository
{
    public CurrencyRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig) : base(dbCentre, appConfig) { }
    /// <summary>
    /// Sort defaults to "name asc", and "name" is the only sort field honoured.
    /// </summary>
    public async Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        var currencies = DbCentre.Currencies.Where(c => c.Status == RecordStatus.Active);
        if (currencyQuery.MerchantId.IsNotNullOrEmpty())
        {
            currencies = currencies.Where(c => c.OwnerMerchantId == currencyQuery.MerchantId);
        }

        var sort = currencyQuery.Sort.IsNullOrEmpty() ? "name asc" : currencyQuery.Sort;
        // The field is the text before the first space, so "name desc" gives "name".
        var sortBy = sort.Split(' ')[0];
        // Any occurrence of "desc" selects descending, but only in the name branch: "price desc"
        // takes the else branch and sorts by name ascending.
        var sortDescending = sort.Contains("desc");
        if (sortBy == "name")
        {
            currencies = sortDescending
                ? currencies.OrderByDescending(c => c.Name)
                : currencies.OrderBy(c => c.Name);
        }
        else
        {
            currencies = currencies.OrderBy(c => c.Name);
        }

        // Paging is zero-based: PageIndex 2 with PageSize 10 skips 20 records and takes the next
        // 10.
        currencies = currencies.Skip(currencyQuery.PageIndex * currencyQuery.PageSize).Take(currencyQuery.PageSize);
        // The composed query runs against the database only at this point; the earlier steps just
        // build it.
        var currenciesResult = await currencies.ToListAsync();
        var collection = new CurrencyCollection();
        collection.AddRange(currenciesResult);
        return collection;
    }

    public async Task<CurrencyCollection> GetAccountCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        var currencies = DbCentre.Currencies.Where(c => c.Status == RecordStatus.Active);
        if (currencyQuery.MerchantId.IsNotNullOrEmpty())
        {
            currencies = currencies.Where(c => c.OwnerMerchantId == currencyQuery.MerchantId);
        }

        // Unlike GetCurrenciesAsync, the field part of Sort is ignored: results are sorted by
        // name, descending whenever the string contains "desc".
        currencies = (currencyQuery.Sort.IsNullOrEmpty() ? "name asc" : currencyQuery.Sort).Contains("desc")
            ? currencies.OrderByDescending(c => c.Name)
            : currencies.OrderBy(c => c.Name);
        currencies = currencies.Skip(currencyQuery.PageIndex * currencyQuery.PageSize).Take(currencyQuery.PageSize);
        var currenciesResult = await currencies.ToListAsync();
        var collection = new CurrencyCollection();
        collection.AddRange(currenciesResult);
        return collection;
    }

    public async Task<CurrencyCollection> GetSiteCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        var currencies = DbCentre.Currencies.Where(c => c.Status == RecordStatus.Active);

        if (currencyQuery.MerchantId.IsNotNullOrEmpty())
        {
            currencies = currencies.Where(c => c.SystemDefined == true || c.OwnerMerchantId == currencyQuery.MerchantId);
        }

        // Keeps system-defined currencies plus those owned by the query's MerchantId, and runs
        // whether or not MerchantId is set.
        currencies = currencies.Where(c => c.SystemDefined == true || c.OwnerMerchantId == currencyQuery.MerchantId);

        currencies = (currencyQuery.Sort.IsNullOrEmpty() ? "name asc" : currencyQuery.Sort).Contains("desc")
            ? currencies.OrderByDescending(c => c.Name)
            : currencies.OrderBy(c => c.Name);

        // The same zero-based paging as the other listings is applied after sorting.
        currencies = currencies.Skip(currencyQuery.PageIndex * currencyQuery.PageSize).Take(currencyQuery.PageSize);
        var currenciesResult = await currencies.ToListAsync();
        var collection = new CurrencyCollection();
        collection.AddRange(currenciesResult);
        return collection;
    }
}
