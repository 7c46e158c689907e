/*
 * Stores and queries three MongoDB collections reached through DbCentre: per-search history
 * records, merchant-owned suggestions and per-period trending entries. On write, query and
 * suggestion text is lowercased and trimmed into normalized fields, so matching and grouping
 * ignore case and surrounding whitespace. UpdateTrendingSearchesAsync links the parts: it
 * aggregates a merchant's history for a period, scores each qualifying query with
 * CalculateTrendingScore and saves each one through UpsertTrendingSearchAsync. That upsert looks
 * entries up by merchant, normalized query and period start, so it keeps one entry per query per
 * period.
 */
using System.Linq.Expressions;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Biz.Search;

namespace TorroZo.Data.Platform.Biz.Search;

/// <summary>
/// MongoDB repository for SearchHistory, SearchSuggestion, and TrendingSearch
/// </summary>
public class SearchRepository : PlatformDbRepository
{
    public SearchRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig) { }

    /// <summary>
    /// Track a search query
    /// </summary>
    public async Task<SearchHistory> TrackSearchAsync(SearchHistory searchHistory)
    {
        // A fresh id is assigned on every call, so each tracked search becomes its own record and
        // any Id the caller set is discarded.
        searchHistory.Id = DbObjectId.NewId();
        // For example "  Red Shoes " becomes "red shoes", the key that the popular and trending
        // pipelines group on.
        searchHistory.NormalizedQuery = searchHistory.Query.ToLowerInvariant().Trim();
        // The server time replaces any caller value; both aggregation pipelines filter on this
        // field.
        searchHistory.SearchedOnUtc = DateTime.UtcNow;
        
        await DbCentre.SearchHistory.ReplaceAsync(searchHistory, isUpsert: true);
        return searchHistory;
    }

    /// <summary>
    /// Update search history when result is clicked
    /// </summary>
    public async Task<bool> UpdateSearchClickAsync(DbObjectId searchHistoryId, DbObjectId? clickedProductId)
    {
        // Matches on the id alone, with no merchant check; a null clickedProductId still marks the
        // search as clicked but clears the product.
        var result = await DbCentre.SearchHistory
            .Where(s => s.Id == searchHistoryId)
            .UpdateAsync(update => update
                .Set(s => s.ResultClicked, true)
                .Set(s => s.ClickedProductId, clickedProductId));
        // ModifiedCount counts only documents actually changed, so repeating an identical click
        // returns false even though the record exists.
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Get customer search history
    /// </summary>
    public Task<List<SearchHistory>> GetCustomerSearchHistoryAsync(
        DbObjectId customerId,
        DbObjectId merchantId,
        int limit = 20)
    {
        // Both customer and merchant must match; results are newest first and capped at limit.
        return DbCentre.SearchHistory
            .Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.SearchedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get popular search queries (last 7 days by default)
    /// </summary>
    public async Task<List<(string Query, int Count)>> GetPopularQueriesAsync(
        DbObjectId merchantId,
        DateTime? since = null,
        int limit = 10)
    {
        // The window has no upper bound, so it runs from the start date up to the present.
        var startDate = since ?? DateTime.UtcNow.AddDays(-7);
        
        // Use aggregation for grouping - wrap dictionaries in arrays
        var pipeline = new[]
        {
            new Dictionary<string, object>
            {
                // The stages run in order: filter by merchant and date, group by normalized query
                // with one count per record, sort by count descending, then cut to limit, so the
                // limit keeps the most frequent queries.
                ["$match"] = new Dictionary<string, object>
                {
                    ["ownerMerchantId"] = merchantId.ToString(),
                    ["searchedOnUtc"] = new Dictionary<string, object> { ["$gte"] = startDate }
                }
            },
            new Dictionary<string, object>
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = "$normalizedQuery",
                    ["count"] = new Dictionary<string, object> { ["$sum"] = 1 }
                }
            },
            new Dictionary<string, object>
            {
                ["$sort"] = new Dictionary<string, object> { ["count"] = -1 }
            },
            new Dictionary<string, object>
            {
                ["$limit"] = limit
            }
        };

        var results = await DbCentre.SearchHistory.AggregateAsync<Dictionary<string, object>>(pipeline);
        // Each group's _id is a normalized query, so three "Shoes" searches and one "shoes "
        // search come back as ("shoes", 4).
        return results.Select(doc => ((string)doc["_id"], (int)doc["count"])).ToList();
    }

    /// <summary>
    /// Get search suggestions based on prefix
    /// </summary>
    public async Task<List<SearchSuggestion>> GetSuggestionsAsync(
        string queryPrefix,
        DbObjectId merchantId,
        int limit = 10)
    {
        // The prefix is normalized the same way as NormalizedSuggestion, so "Sho" matches "shoes";
        // a prefix that is empty after trimming matches every active suggestion.
        var normalizedPrefix = queryPrefix.ToLowerInvariant().Trim();
        
        // Priority ranks first and use count only breaks ties, so a high-priority, rarely used
        // suggestion outranks a popular low-priority one.
        return await DbCentre.SearchSuggestions
            .Where(s => s.OwnerMerchantId == merchantId)
            .Where(s => s.IsActive == true)
            .Where(s => s.NormalizedSuggestion.StartsWith(normalizedPrefix))
            .OrderByDescending(s => s.Priority)
            .ThenByDescending(s => s.UseCount)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Create or update a suggestion
    /// </summary>
    public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
    {
        // The normalized text is part of the identity key below, so "Shoes" and "shoes " resolve
        // to the same suggestion.
        suggestion.NormalizedSuggestion = suggestion.Suggestion.ToLowerInvariant().Trim();
        suggestion.UpdatedOnUtc = DateTime.UtcNow;

        // Check if suggestion already exists
        var existing = await DbCentre.SearchSuggestions
            .Where(s => s.OwnerMerchantId == suggestion.OwnerMerchantId)
            .Where(s => s.NormalizedSuggestion == suggestion.NormalizedSuggestion)
            .Where(s => s.Type == suggestion.Type)
            .FirstOrDefaultAsync();

        if (existing != null)
        {
            // Reusing the stored id makes the replace overwrite that record; creation time and use
            // count come from the stored copy, while every other field, including IsActive and
            // Priority, takes the caller's value.
            suggestion.Id = existing.Id;
            suggestion.CreatedOnUtc = existing.CreatedOnUtc;
            suggestion.UseCount = existing.UseCount; // Preserve use count
            await DbCentre.SearchSuggestions.ReplaceAsync(suggestion);
        }
        else
        {
            // A new record gets a fresh id and creation time but keeps whatever UseCount the
            // caller supplied.
            suggestion.Id = DbObjectId.NewId();
            suggestion.CreatedOnUtc = DateTime.UtcNow;
            await DbCentre.SearchSuggestions.ReplaceAsync(suggestion, isUpsert: true);
        }

        return suggestion;
    }

    /// <summary>
    /// Increment suggestion use count
    /// </summary>
    public async Task<bool> IncrementSuggestionUseAsync(DbObjectId suggestionId)
    {
        // Adds one to the stored count in the database rather than writing back a value read
        // earlier, and stamps the update time; matching is by id only.
        var result = await DbCentre.SearchSuggestions
            .Where(s => s.Id == suggestionId)
            .UpdateAsync(update => update
                .Inc(s => s.UseCount, 1)
                .Set(s => s.UpdatedOnUtc, DateTime.UtcNow));
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Delete a suggestion
    /// </summary>
    public async Task<bool> DeleteSuggestionAsync(DbObjectId suggestionId, DbObjectId merchantId)
    {
        // Both id and merchant must match, so asking to delete another merchant's suggestion
        // removes nothing and returns false.
        var result = await DbCentre.SearchSuggestions
            .Where(s => s.Id == suggestionId && s.OwnerMerchantId == merchantId)
            .DeleteAsync();
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Get suggestions by merchant with filtering
    /// </summary>
    public async Task<(List<SearchSuggestion> Suggestions, int TotalCount)> GetSuggestionsByMerchantAsync(
        DbObjectId merchantId,
        SearchSuggestionType? type = null,
        bool? isActive = null,
        int page = 1,
        int limit = 50)
    {
        // The type and isActive filters are added only when given; null means no restriction on
        // that field.
        var query = DbCentre.SearchSuggestions
            .Where(s => s.OwnerMerchantId == merchantId);

        if (type.HasValue)
            query = query.Where(s => s.Type == type.Value);

        if (isActive.HasValue)
            query = query.Where(s => s.IsActive == isActive.Value);

        // The count runs on the filtered query before ordering and paging, so TotalCount covers
        // all pages.
        var totalCount = (int)await query.CountAsync();

        // Page is 1-based: page 2 with limit 50 skips 50 and returns the next 50, in the same
        // priority-then-use-count order as GetSuggestionsAsync.
        var suggestions = await query
            .OrderByDescending(s => s.Priority)
            .ThenByDescending(s => s.UseCount)
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync();

        return (suggestions, totalCount);
    }

    /// <summary>
    /// Get trending searches for a merchant
    /// </summary>
    public Task<List<TrendingSearch>> GetTrendingSearchesAsync(
        DbObjectId merchantId,
        int limit = 10)
    {
        // Keeps entries whose period ended within the last seven days, highest score first.
        return DbCentre.TrendingSearches
            .Where(t => t.OwnerMerchantId == merchantId)
            .Where(t => t.PeriodEnd >= DateTime.UtcNow.AddDays(-7)) // Last 7 days
            .OrderByDescending(t => t.TrendingScore)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Update or create trending search entry
    /// </summary>
    public async Task<TrendingSearch> UpsertTrendingSearchAsync(TrendingSearch trendingSearch)
    {
        // Values produced by UpdateTrendingSearchesAsync are already normalized, so for them this
        // step changes nothing.
        trendingSearch.NormalizedQuery = trendingSearch.Query.ToLowerInvariant().Trim();
        trendingSearch.UpdatedOnUtc = DateTime.UtcNow;

        // The key includes the exact PeriodStart, so rerunning a period overwrites its entries,
        // while a different start creates new ones.
        var existing = await DbCentre.TrendingSearches
            .Where(t => t.OwnerMerchantId == trendingSearch.OwnerMerchantId)
            .Where(t => t.NormalizedQuery == trendingSearch.NormalizedQuery)
            .Where(t => t.PeriodStart == trendingSearch.PeriodStart)
            .FirstOrDefaultAsync();

        if (existing != null)
        {
            // Only the id is kept from the stored entry; all other fields are replaced by the
            // caller's values.
            trendingSearch.Id = existing.Id;
            await DbCentre.TrendingSearches.ReplaceAsync(trendingSearch);
        }
        else
        {
            trendingSearch.Id = DbObjectId.NewId();
            await DbCentre.TrendingSearches.ReplaceAsync(trendingSearch, isUpsert: true);
        }

        return trendingSearch;
    }

    /// <summary>
    /// Calculate and update trending searches based on search history
    /// </summary>
    public async Task UpdateTrendingSearchesAsync(
        DbObjectId merchantId,
        DateTime periodStart,
        DateTime periodEnd)
    {
        // Matches the merchant's searches in the inclusive range, then groups by normalized query
        // to count searches, collect distinct customerIds and count clicked results. It projects
        // distinct-customer counts and a click-through percentage, keeps queries searched at least
        // three times, and returns the top 50 by search count.
        var pipeline = new[]
        {
            new Dictionary<string, object>
            {
                ["$match"] = new Dictionary<string, object>
                {
                    ["ownerMerchantId"] = merchantId.ToString(),
                    ["searchedOnUtc"] = new Dictionary<string, object>
                    {
                        ["$gte"] = periodStart,
                        ["$lte"] = periodEnd
                    }
                }
            },
            new Dictionary<string, object>
            {
                ["$group"] = new Dictionary<string, object>
                {
                    ["_id"] = "$normalizedQuery",
                    ["searchCount"] = new Dictionary<string, object> { ["$sum"] = 1 },
                    ["uniqueSearchers"] = new Dictionary<string, object> { ["$addToSet"] = "$customerId" },
                    ["clickedCount"] = new Dictionary<string, object>
                    {
                        ["$sum"] = new Dictionary<string, object>
                        {
                            ["$cond"] = new object[] { "$resultClicked", 1, 0 }
                        }
                    }
                }
            },
            new Dictionary<string, object>
            {
                ["$project"] = new Dictionary<string, object>
                {
                    ["query"] = "$_id",
                    ["searchCount"] = 1,
                    ["uniqueSearchers"] = new Dictionary<string, object> { ["$size"] = "$uniqueSearchers" },
                    ["clickThroughRate"] = new Dictionary<string, object>
                    {
                        ["$multiply"] = new object[]
                        {
                            new Dictionary<string, object>
                            {
                                // For example, 2 clicks out of 8 searches gives 2 / 8 * 100 = 25;
                                // every group holds at least one search, so the divisor is never
                                // zero.
                                ["$divide"] = new object[] { "$clickedCount", "$searchCount" }
                            },
                            100
                        }
                    }
                }
            },
            new Dictionary<string, object>
            {
                ["$match"] = new Dictionary<string, object>
                {
                    ["searchCount"] = new Dictionary<string, object> { ["$gte"] = 3 }
                }
            },
            new Dictionary<string, object>
            {
                ["$sort"] = new Dictionary<string, object> { ["searchCount"] = -1 }
            },
            new Dictionary<string, object>
            {
                ["$limit"] = 50
            }
        };

        var results = await DbCentre.SearchHistory.AggregateAsync<Dictionary<string, object>>(pipeline);

        foreach (var result in results)
        {
            // Each query that passed the pipeline gets its own score before it is stored.
            var trendingScore = CalculateTrendingScore(
                (int)result["searchCount"],
                (int)result["uniqueSearchers"],
                Convert.ToDecimal(result["clickThroughRate"]),
                periodEnd
            );

            // Query and NormalizedQuery both come from the group key, so the stored display text
            // is the lowercase, trimmed form.
            var trending = new TrendingSearch
            {
                OwnerMerchantId = merchantId,
                Query = (string)result["query"],
                NormalizedQuery = (string)result["query"],
                SearchCount = (int)result["searchCount"],
                UniqueSearchers = (int)result["uniqueSearchers"],
                ClickThroughRate = Convert.ToDecimal(result["clickThroughRate"]),
                TrendingScore = trendingScore,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd
            };

            // Entries are upserted one at a time; queries that fall out of the top 50 on a rerun
            // keep their earlier entry for that period.
            await UpsertTrendingSearchAsync(trending);
        }
    }

    /// <summary>
    /// Returns a weighted sum of volume, reach, click-through percentage and recency, rounded to
    /// two decimals.
    /// </summary>
    private decimal CalculateTrendingScore(int searchCount, int uniqueSearchers, decimal ctr, DateTime periodEnd)
    {
        // Simple trending score calculation
        var daysSincePeriodEnd = (DateTime.UtcNow - periodEnd).Days;
        // Days counts whole elapsed days, so a period that ended 3 days ago gives a factor of 7,
        // and one ended 10 or more days ago gives 0.
        var recencyFactor = Math.Max(0, 10 - daysSincePeriodEnd);
        
        // For example, 10 searches, 6 unique searchers, a 25 percent click rate and a period ended
        // 3 days ago give 4 + 1.8 + 5 + 0.7 = 11.5.
        var score = (searchCount * 0.4m) + 
                   (uniqueSearchers * 0.3m) + 
                   (ctr * 0.2m) + 
                   (recencyFactor * 0.1m);
        
        // Math.Round on a decimal defaults to rounding halves to even.
        return Math.Round(score, 2);
    }
}
