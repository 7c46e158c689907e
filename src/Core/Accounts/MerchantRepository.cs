/*
 * Reads and writes merchant documents in a MongoDB collection reached through the inherited
 * DbCentre. Lookups return only Active merchants, and every write goes through SaveAsync, which
 * upserts the whole document by Id. SearchMerchantsAsync fills in missing paging and sort values,
 * chains optional filters onto one query, sorts it and returns one page plus a total count of
 * matching records.
 */
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Core.Accounts;

public class MerchantRepository : PlatformDbRepository
{
    public MerchantRepository(PlatformAppConfig appConfig) : base(appConfig) { }
    
    /// <summary>
    /// Matches on both Id and Active status, so a merchant with any other status is filtered out
    /// just as if the id did not exist.
    /// </summary>
    public async Task<Merchant?> GetMerchantAccountAsync(DbObjectId merchantId)
    {
        return await DbCentre.Merchants.Where(m => m.Id == merchantId && m.Status == EntityStatus.Active).FetchAsync();
    }

    public async Task<List<Merchant>> GetAllActiveMerchantsAsync()
    {
        return await DbCentre.Merchants.Where(m => m.Status == EntityStatus.Active).ToListAsync();
    }

    /// <summary>
    /// Any Id the caller set is overwritten with a new one, so the upsert in SaveAsync targets a
    /// fresh id rather than replacing an existing merchant.
    /// </summary>
    public async Task<Merchant> CreateMerchantAsync(Merchant merchant)
    {
        merchant.Id = DbObjectId.NewId();
        return await SaveAsync(merchant);
    }

    /// <summary>
    /// Replaces the entire stored document whose Id matches, or inserts it when none matches
    /// (IsUpsert). Fields missing on the passed object are therefore overwritten, not merged.
    /// Returns the same instance, now carrying its Id.
    /// </summary>
    public async Task<Merchant> SaveAsync(Merchant merchant)
    {
        var dbCollection = DbCentre.GetCollection<Merchant>();
        if (merchant.Id == DbObjectId.Empty)
        {
            merchant.Id = DbObjectId.NewId();
        }

        var filter = MongoDB.Driver.Builders<Merchant>.Filter.Eq(p => p.Id, merchant.Id);
        var options = new MongoDB.Driver.ReplaceOptions { IsUpsert = true };
        await dbCollection.ReplaceOneAsync(filter,merchant,options);
        return merchant;
    }

    public async Task<MerchantCollection> SearchMerchantsAsync(MerchantQuery query)
    {
        // These defaults are written back into the caller's query object. For example, PageSize 0
        // and PageIndex -3 become 20 and 0.
        if (query.PageSize <= 0) query.PageSize = 20;
        if (query.PageIndex < 0) query.PageIndex = 0;

        // Set default sort by name ascending if not specified
        if (string.IsNullOrWhiteSpace(query.Sort))
            query.Sort = "name asc";

        // Each Where below is composed onto this query, and nothing runs against the database
        // until ToListAsync.
        var merchantQuery = DbCentre.Merchants;

        // Case-insensitive search on name, companyname, email
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Both the term and the fields are lowered, which makes this match case-insensitive;
            // the field filters below use Contains without lowering.
            var searchTerm = query.Search.ToLower();
            merchantQuery = merchantQuery.Where(m =>
                m.Name.ToLower().Contains(searchTerm) ||
                (m.CompanyName != null && m.CompanyName.ToLower().Contains(searchTerm)) ||
                (m.Email != null && m.Email.ToLower().Contains(searchTerm)));
        }

        // Additional filters
        if (!string.IsNullOrWhiteSpace(query.Name))
            merchantQuery = merchantQuery.Where(m => m.Name != null && m.Name.Contains(query.Name));

        if (!string.IsNullOrWhiteSpace(query.CompanyName))
            merchantQuery = merchantQuery.Where(m => m.CompanyName != null && m.CompanyName.Contains(query.CompanyName));

        if (!string.IsNullOrWhiteSpace(query.Email))
            merchantQuery = merchantQuery.Where(m => m.Email != null && m.Email.Contains(query.Email));

        if (query.MerchantType.HasValue)
            merchantQuery = merchantQuery.Where(m => m.MerchantType == query.MerchantType.Value);

        if (query.BusinessType.HasValue)
            merchantQuery = merchantQuery.Where(m => m.BusinessType == query.BusinessType.Value);

        if (!string.IsNullOrWhiteSpace(query.Industry))
            merchantQuery = merchantQuery.Where(m => m.Industry != null && m.Industry.Contains(query.Industry));

        if (query.Tier.HasValue)
            merchantQuery = merchantQuery.Where(m => m.Tier == query.Tier.Value);

        if (!string.IsNullOrWhiteSpace(query.SubscriptionPlan))
            merchantQuery = merchantQuery.Where(m => m.SubscriptionPlan != null && m.SubscriptionPlan.Contains(query.SubscriptionPlan));

        if (query.Status.HasValue)
            merchantQuery = merchantQuery.Where(m => m.Status == query.Status.Value);

        if (query.CreatedOnUtcFrom.HasValue)
            merchantQuery = merchantQuery.Where(m => m.CreatedOnUtc >= query.CreatedOnUtcFrom.Value);

        if (query.CreatedOnUtcTo.HasValue)
            merchantQuery = merchantQuery.Where(m => m.CreatedOnUtc <= query.CreatedOnUtcTo.Value);

        // Once either updated bound is given, merchants with no UpdatedOnUtc are excluded.
        if (query.UpdatedOnUtcFrom.HasValue)
            merchantQuery = merchantQuery.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc >= query.UpdatedOnUtcFrom.Value);

        if (query.UpdatedOnUtcTo.HasValue)
            merchantQuery = merchantQuery.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc <= query.UpdatedOnUtcTo.Value);

        // Parse and apply sorting
        var sortField = query.Sort.IsNullOrEmpty() ? "name asc" : query.Sort;
        // Sort is "field direction". For example, "tier desc" gives field "tier", and since the
        // string contains "desc" the result is OrderByDescending(Tier). An unknown field falls to
        // the default branch, which is name ascending even when "desc" is present.
        var sortParts = sortField?.Split(' ');
        var sortFieldName = sortParts?[0];
        var isDescending = sortField != null && sortField.Contains("desc");

        merchantQuery = sortFieldName?.ToLower() switch
        {
            "name" => isDescending ? merchantQuery.OrderByDescending(m => m.Name) : merchantQuery.OrderBy(m => m.Name),
            "companyname" => isDescending ? merchantQuery.OrderByDescending(m => m.CompanyName) : merchantQuery.OrderBy(m => m.CompanyName),
            "email" => isDescending ? merchantQuery.OrderByDescending(m => m.Email) : merchantQuery.OrderBy(m => m.Email),
            "merchanttype" => isDescending ? merchantQuery.OrderByDescending(m => m.MerchantType) : merchantQuery.OrderBy(m => m.MerchantType),
            "tier" => isDescending ? merchantQuery.OrderByDescending(m => m.Tier) : merchantQuery.OrderBy(m => m.Tier),
            "createdonutc" => isDescending ? merchantQuery.OrderByDescending(m => m.CreatedOnUtc) : merchantQuery.OrderBy(m => m.CreatedOnUtc),
            "updatedonutc" => isDescending ? merchantQuery.OrderByDescending(m => m.UpdatedOnUtc) : merchantQuery.OrderBy(m => m.UpdatedOnUtc),
            _ => merchantQuery.OrderBy(m => m.Name)
        };

        // Skip is PageIndex times PageSize. For example, PageIndex 2 with PageSize 20 skips 40 and
        // takes 20, giving records 41 to 60.
        var merchants = await merchantQuery
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

        var collection = new MerchantCollection();
        collection.AddRange(merchants);

        // Get total count: every filter above, without Skip and Take
        var countQuery = merchantQuery;

        // The result of Skip and Take was never assigned back to merchantQuery, so countQuery
        // still covers every match rather than one page. The search and status filters are applied
        // here a second time, on top of the same conditions already in merchantQuery.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var searchTerm = query.Search.ToLower();
            countQuery = countQuery.Where(m =>
                (m.Name != null && m.Name.ToLower().Contains(searchTerm)) ||
                (m.CompanyName != null && m.CompanyName.ToLower().Contains(searchTerm)) ||
                (m.Email != null && m.Email.ToLower().Contains(searchTerm)));
        }

        if (query.Status.HasValue)
            countQuery = countQuery.Where(m => m.Status == query.Status.Value);

        // The count runs as its own database call after the page is fetched and is cast to int
        // when stored.
        var totalCount = await countQuery.CountAsync();

        // The count is narrowed by the same filters as the page.
        collection.TotalRecordsCount = (int)totalCount;

        return collection;
    }
}
