/*
 * Reads and writes merchant records in the platform database's Merchants collection. The two
 * lookups return only merchants whose status is Active. Creation marks a merchant Active and
 * passes it to SaveAsync, which gives it an id if it has none and then replaces the stored record.
 * SearchMerchantsAsync builds one query from optional filters, applies a sort and then a page
 * window, and returns that page with a total count taken from the filtered query before paging.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Accounts;

public class MerchantRepository : PlatformDbRepository
{
    public MerchantRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Both the id and the Active status must match, so a merchant stored with any other status is
    /// returned as null, just like a missing one.
    /// </summary>
    public async Task<Merchant?> GetMerchantAccountAsync(DbObjectId merchantId)
    {
        return await DbCentre.Merchants
            .Where(m => m.Id == merchantId && m.Status == EntityStatus.Active)
            .FetchAsync();
    }

    /// <summary>
    /// Merchants with any status other than Active are left out, and no matches give an empty list.
    /// </summary>
    public async Task<List<Merchant>> GetAllActiveMerchantsAsync()
    {
        return await DbCentre.Merchants.Where(m => m.Status == EntityStatus.Active).ToListAsync();
    }

    /// <summary>
    /// Any status the caller set is overwritten with Active, and a null or empty id is replaced
    /// with a new one before saving.
    /// </summary>
    public async Task<Merchant?> CreateMerchantAsync(Merchant merchant)
    {
        if (merchant.Id.IsNullOrEmpty())
            merchant.Id = DbObjectId.NewId();

        merchant.Status = EntityStatus.Active;
        return await SaveAsync(merchant);
    }

    /// <summary>
    /// Used for both insert and update: a merchant whose id equals DbObjectId.Empty gets a new id,
    /// and the record is then passed to ReplaceAsync. Returns the same instance it was given.
    /// </summary>
    public async Task<Merchant> SaveAsync(Merchant merchant)
    {
        if (merchant.Id == DbObjectId.Empty)
        {
            merchant.Id = DbObjectId.NewId();
        }

        await DbCentre.Merchants.ReplaceAsync(merchant, true);
        return merchant;
    }

    /// <summary>
    /// The caller's query object is changed in place, because defaults for page size, page index
    /// and sort are written back into it.
    /// </summary>
    public async Task<MerchantCollection?> SearchMerchantsAsync(MerchantQuery query)
    {
        // Set default pagination values
        if (query.PageSize <= 0) query.PageSize = 20;
        // For example, PageSize 0 becomes 20 and PageIndex -3 becomes 0, so the Skip below is
        // never given a negative count.
        if (query.PageIndex < 0) query.PageIndex = 0;
        if (string.IsNullOrWhiteSpace(query.Sort)) query.Sort = "name asc";

        // Each filter that is present wraps the query in another Where, so all given filters must
        // hold together.
        var filteredMerchants = DbCentre.Merchants;

        // Apply text search across multiple fields
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The term and the fields are both lowered, so this general search ignores case:
            // "acme" matches "ACME Ltd". The field-specific filters below match substrings without
            // lowering case.
            var searchTerm = query.Search.ToLower();
            filteredMerchants = filteredMerchants.Where(m =>
                m.Name.ToLower().Contains(searchTerm) ||
                (m.CompanyName != null && m.CompanyName.ToLower().Contains(searchTerm)) ||
                (m.Email != null && m.Email.ToLower().Contains(searchTerm)));
        }

        // Apply specific field filters
        if (!string.IsNullOrWhiteSpace(query.Name))
        {
            filteredMerchants = filteredMerchants.Where(m => m.Name != null && m.Name.Contains(query.Name));
        }

        if (!string.IsNullOrWhiteSpace(query.CompanyName))
        {
            filteredMerchants = filteredMerchants.Where(m =>
                m.CompanyName != null && m.CompanyName.Contains(query.CompanyName));
        }

        if (!string.IsNullOrWhiteSpace(query.Email))
        {
            filteredMerchants = filteredMerchants.Where(m => m.Email != null && m.Email.Contains(query.Email));
        }

        if (query.MerchantType.HasValue)
        {
            filteredMerchants = filteredMerchants.Where(m => m.MerchantType == query.MerchantType.Value);
        }

        if (query.BusinessType.HasValue)
        {
            filteredMerchants = filteredMerchants.Where(m => m.BusinessType == query.BusinessType.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.Industry))
        {
            filteredMerchants = filteredMerchants.Where(m => m.Industry != null && m.Industry.Contains(query.Industry));
        }

        if (query.Tier.HasValue)
        {
            filteredMerchants = filteredMerchants.Where(m => m.Tier == query.Tier.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.SubscriptionPlan))
        {
            filteredMerchants = filteredMerchants.Where(m =>
                m.SubscriptionPlan != null && m.SubscriptionPlan.Contains(query.SubscriptionPlan));
        }

        // Search does not limit results to Active the way the lookup methods do, so without this
        // filter merchants of every status are returned.
        if (query.Status != null)
        {
            filteredMerchants = filteredMerchants.Where(m => m.Status == query.Status.Value);
        }

        // Both created bounds are inclusive, and a From later than To leaves no matches.
        if (query.CreatedOnUtcFrom.HasValue)
        {
            var fromDate = query.CreatedOnUtcFrom.Value;
            filteredMerchants = filteredMerchants.Where(m => m.CreatedOnUtc >= fromDate);
        }

        if (query.CreatedOnUtcTo.HasValue)
        {
            var toDate = query.CreatedOnUtcTo.Value;
            filteredMerchants = filteredMerchants.Where(m => m.CreatedOnUtc <= toDate);
        }

        // Merchants with no UpdatedOnUtc value are excluded whenever either updated bound is
        // given.
        if (query.UpdatedOnUtcFrom.HasValue)
        {
            var fromDate = query.UpdatedOnUtcFrom.Value;
            filteredMerchants =
                filteredMerchants.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc >= fromDate);
        }

        if (query.UpdatedOnUtcTo.HasValue)
        {
            var toDate = query.UpdatedOnUtcTo.Value;
            filteredMerchants =
                filteredMerchants.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc <= toDate);
        }


        // Parse sort parameter
        var sortValue = query.Sort.IsNullOrEmpty() ? "name asc" : query.Sort;
        // Only the first space-separated word picks the field: "tier desc" sorts by Tier
        // descending. isDescending is true if "desc" appears anywhere in the string, not just as
        // the second word.
        var sortParts = sortValue.Split(' ');
        var sortField = sortParts[0];
        var isDescending = sortValue.Contains("desc");

        // Apply sorting

        switch (sortField?.ToLower())
        {
            case "name":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.Name)
                    : filteredMerchants.OrderBy(m => m.Name);
                break;
            case "companyname":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.CompanyName)
                    : filteredMerchants.OrderBy(m => m.CompanyName);
                break;
            case "email":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.Email)
                    : filteredMerchants.OrderBy(m => m.Email);
                break;
            case "merchanttype":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.MerchantType)
                    : filteredMerchants.OrderBy(m => m.MerchantType);
                break;
            case "tier":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.Tier)
                    : filteredMerchants.OrderBy(m => m.Tier);
                break;
            case "createdonutc":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.CreatedOnUtc)
                    : filteredMerchants.OrderBy(m => m.CreatedOnUtc);
                break;
            case "updatedonutc":
                filteredMerchants = isDescending
                    ? filteredMerchants.OrderByDescending(m => m.UpdatedOnUtc)
                    : filteredMerchants.OrderBy(m => m.UpdatedOnUtc);
                break;
            // An unrecognised field sorts by Name ascending and ignores any "desc".
            default:
                filteredMerchants = filteredMerchants.OrderBy(m => m.Name);
                break;
        }

        // PageIndex starts at zero: PageIndex 2 with PageSize 20 skips 40 records and returns
        // records 41 to 60 in sort order.
        var merchants = await filteredMerchants
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

        var response = new MerchantCollection();
        response.AddRange(merchants);

        // Get total count for pagination: every filter above, without Skip and Take
        var countQuery = filteredMerchants;
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var searchTerm = query.Search.ToLower();
            countQuery = countQuery.Where(m =>
                (m.Name != null && m.Name.ToLower().Contains(searchTerm)) ||
                (m.CompanyName != null && m.CompanyName.ToLower().Contains(searchTerm)) ||
                (m.Email != null && m.Email.ToLower().Contains(searchTerm)));
        }

        if (query.Status != null)
        {
            countQuery = countQuery.Where(m => m.Status == query.Status.Value);
        }

        // The count ignores Skip and Take, so it covers every match across all pages, and it is
        // cast to int for TotalRecordsCount.
        response.TotalRecordsCount = (int)(await countQuery.CountAsync());

        return response;
    }
}
