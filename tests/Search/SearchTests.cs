/*
 * Tests the search repository: tracking searches into a history, reading a customer's history and
 * the merchant's popular queries, keeping search suggestions, and scoring trending searches from
 * that history. Every search is recorded through Track, which spaces the searches apart and
 * defaults the owner to the class's merchant, so every count below is scoped to that merchant
 * unless a fresh one is passed. The assertions also pin down how queries are normalized before
 * they are grouped or counted: they are trimmed and lower-cased.
 */
using TorroZo.Common.Platform.Biz.Search;
using TorroZo.Data.Platform.Biz.Search;

namespace TorroZo.Data.Platform.Tests.Search;

public class SearchRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    /// <summary>
    /// Returns the stored history entry so that a test can later mark a click on it by id.
    /// </summary>
    private async Task<SearchHistory> Track(SearchRepository repository, string query, DbObjectId? customer = null, DbObjectId? merchant = null)
    {
        await Task.Delay(3); // searches a few milliseconds apart, as the history sorts on their time
        return await repository.TrackSearchAsync(new SearchHistory { OwnerMerchantId = merchant ?? _merchant, CustomerId = customer, Query = query });
    }

    [Fact]
    public async Task Keeps_a_customers_history_newest_first_with_clicks()
    {
        var repository = new SearchRepository(Db, Config);
        var customer = DbObjectId.NewId();
        await Track(repository, "Hats", customer);
        await Track(repository, " Red Shoes ", customer);
        var last = await Track(repository, "Socks", customer);
        // Same customer and query but another merchant; this entry must not appear in the
        // merchant's history.
        await Track(repository, "Socks", customer, DbObjectId.NewId());

        // Newest first, with a limit of two: the later "Socks" and " Red Shoes " come back
        // normalized, and "Hats" falls outside the limit.
        var history = await repository.GetCustomerSearchHistoryAsync(customer, _merchant, 2);
        Assert.Equal(new[] { "socks", "red shoes" }, history.Select(h => h.NormalizedQuery));
        // Marks a click on the newest entry, which the next read returns first with ResultClicked
        // set.
        Assert.True(await repository.UpdateSearchClickAsync(last.Id, DbObjectId.NewId()));
        Assert.True((await repository.GetCustomerSearchHistoryAsync(customer, _merchant, 1))[0].ResultClicked);
    }

    [Fact]
    public async Task Popular_queries_count_the_merchants_normalized_searches()
    {
        var repository = new SearchRepository(Db, Config);
        // Three spellings of shoes, two of hats and one of socks, all of which normalize to the
        // same lower-case forms.
        foreach (var query in new[] { "Shoes", " shoes", "SHOES ", "Hats", "hats", "Socks" })
            await Track(repository, query);
        await Track(repository, "socks", merchant: DbObjectId.NewId());

        var popular = await repository.GetPopularQueriesAsync(_merchant, limit: 2);

        // Counting uses the normalized query, so shoes has 3 and hats 2; socks has only 1 here,
        // because the other merchant's search does not count, and the limit of 2 cuts it.
        Assert.Equal(new[] { ("shoes", 3), ("hats", 2) }, popular.Select(p => (p.Query, p.Count)));
        // The second argument sets a start time; with a start one minute ahead, no search
        // qualifies.
        Assert.Empty(await repository.GetPopularQueriesAsync(_merchant, DateTime.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task Suggestions_match_an_active_prefix_by_priority_then_use()
    {
        var repository = new SearchRepository(Db, Config);
        var shoes = await repository.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "Shoes", IsActive = true, Priority = 1 });
        await repository.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "Shorts", IsActive = true, Priority = 1 });
        await repository.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "Shirts", IsActive = false, Priority = 9 });
        await repository.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "Hats", IsActive = true, Priority = 9 });
        // One recorded use of Shoes decides the order between the two suggestions of equal
        // priority below.
        Assert.True(await repository.IncrementSuggestionUseAsync(shoes.Id));

        // The prefix is trimmed and matched regardless of case; Shirts has the highest priority
        // but is inactive and Hats does not match, leaving Shoes, which ranks ahead of Shorts
        // because of its one use.
        Assert.Equal(new[] { "Shoes", "Shorts" }, (await repository.GetSuggestionsAsync(" SH", _merchant)).Select(s => s.Suggestion));
        // An upsert whose text normalizes to an existing suggestion updates that record in place
        // and keeps its id and use count.
        var edited = await repository.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = _merchant, Suggestion = "shoes ", IsActive = true });
        Assert.Equal((shoes.Id, 1), (edited.Id, edited.UseCount));
        // There are three active suggestions and pages hold two, so page 2 holds only the third;
        // pages therefore count from one, and the edited text is stored as given, trailing space
        // included.
        var (page, total) = await repository.GetSuggestionsByMerchantAsync(_merchant, isActive: true, page: 2, limit: 2);
        Assert.Equal((3, "shoes "), (total, Assert.Single(page).Suggestion));
        // Deleting needs the owning merchant; with another merchant it returns false.
        Assert.False(await repository.DeleteSuggestionAsync(shoes.Id, DbObjectId.NewId()));
        Assert.True(await repository.DeleteSuggestionAsync(shoes.Id, _merchant));
    }

    [Fact]
    public async Task Trending_searches_are_scored_from_the_history_once_per_period()
    {
        var repository = new SearchRepository(Db, Config);
        var (ann, bob) = (DbObjectId.NewId(), DbObjectId.NewId());
        // The period from five minutes before to five minutes after covers every search tracked
        // below.
        var start = DateTime.UtcNow.AddMinutes(-5);
        var clicked = await Track(repository, "Shoes", ann);
        await Track(repository, "shoes", ann);
        await Track(repository, "SHOES", bob);
        await Track(repository, "Hats", bob);
        // Marks a click on ann's first search, so one of the three shoe searches counts as
        // clicked.
        await repository.UpdateSearchClickAsync(clicked.Id, null);
        var end = DateTime.UtcNow.AddMinutes(5);

        await repository.UpdateTrendingSearchesAsync(_merchant, start, end);
        // Running the update twice for the same period still leaves a single trending entry rather
        // than a duplicate.
        await repository.UpdateTrendingSearchesAsync(_merchant, start, end);

        // Only shoes appears; hats, with one search, yields no trending entry.
        var trending = Assert.Single(await repository.GetTrendingSearchesAsync(_merchant));
        Assert.Equal(("shoes", 3, 2), (trending.Query, trending.SearchCount, trending.UniqueSearchers));
        // One clicked search out of three gives a click-through rate of 33.33 percent, while ann's
        // two searches count as a single searcher.
        Assert.Equal(33.33m, Math.Round(trending.ClickThroughRate, 2));
        Assert.Equal(9.47m, trending.TrendingScore); // 3 * 0.4 + 2 * 0.3 + 33.33 * 0.2 + 10 * 0.1
    }
}
