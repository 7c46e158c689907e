/*
 * Reads usage events from the DbCentre.TalvoRoUsageEvents collection through the MongoDB LINQ
 * provider, offering a filtered, sorted and paged listing, a per-account count and a
 * per-usage-type tally. The listing and the tally both start from a match-all query and add a
 * Where condition only for each filter the caller supplies. Any exception is rethrown as an
 * InvalidOperationException carrying the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;
public partial class TalvoRoUsageEventRepository
{
    public async Task<TalvoRoUsageEventCollection> GetUsageEventsWithFiltersAsync(
        DbObjectId? accountId = null,
        DbObjectId? merchantId = null,
        TalvoRoUsageType? usageType = null,
        bool? processed = null,
        bool? billingProcessed = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        decimal? minAmount = null,
        decimal? maxAmount = null,
        int page = 1,
        int pageSize = 50,
        string sortBy = "timestamp",
        string sortDirection = "desc")
    {
        try
        {
            // The match-all predicate gives a queryable that optional filters can be chained onto,
            // so with no filters every event matches.
            var query = DbCentre.TalvoRoUsageEvents.Where(_ => true);

            // An empty id is treated like a missing one, meaning no account filter, rather than
            // matching nothing.
            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
            {
                query = query.Where(e => e.AccountId == accountId.Value);
            }

            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
            {
                query = query.Where(e => e.MerchantId == merchantId.Value);
            }

            if (usageType.HasValue)
            {
                query = query.Where(e => (int)e.UsageType == (int)usageType.Value);
            }

            if (processed.HasValue)
            {
                query = query.Where(e => e.IsProcessed == processed.Value);
            }

            if (billingProcessed.HasValue)
            {
                query = query.Where(e => e.IsProcessed == billingProcessed.Value);
            }

            if (fromDate.HasValue)
            {
                // Both date bounds are inclusive, and the amount bounds below are inclusive too.
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);
            }

            if (toDate.HasValue)
            {
                query = query.Where(e => e.EventTimestamp <= toDate.Value);
            }

            if (minAmount.HasValue)
            {
                query = query.Where(e => e.TotalCost >= minAmount.Value);
            }

            if (maxAmount.HasValue)
            {
                query = query.Where(e => e.TotalCost <= maxAmount.Value);
            }

            // The comparison ignores case, so "DESC" sorts descending, while null, "asc" or any
            // other value sorts ascending.
            var isDescending = sortDirection?.ToLower() == "desc";
            // A null or unrecognised sortBy falls back to newest-first, ignoring sortDirection.
            query = sortBy?.ToLower() switch
            {
                "timestamp" => isDescending ? query.OrderByDescending(e => e.EventTimestamp) : query.OrderBy(e => e.EventTimestamp),
                "amount" => isDescending ? query.OrderByDescending(e => e.TotalCost) : query.OrderBy(e => e.TotalCost),
                "type" => isDescending ? query.OrderByDescending(e => e.UsageType) : query.OrderBy(e => e.UsageType),
                _ => query.OrderByDescending(e => e.EventTimestamp)
            };

            // Pages are 1-based: page 3 with pageSize 50 skips 100 events, and page 0 or a
            // negative page gives a negative product that clamps to 0, returning the first page.
            var skipCount = Math.Max(0, (page - 1) * pageSize);

            var events = await query.Skip(skipCount)
                                   .Take(pageSize)
                                   .ToListAsync();

            var result = new TalvoRoUsageEventCollection();
            // When nothing matches, the caller receives an empty collection rather than null.
            if (events is not null && events.Any())
            {
                result.AddRange(events);
            }

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events with filters: {ex.Message}", ex);
        }
    }

    public async Task<long> GetUsageEventsCountByAccountAsync(DbObjectId accountId)
    {
        try
        {
            // An empty id returns 0 without querying the database.
            if (accountId.IsNullOrEmpty())
                return 0;

            return await DbCentre.TalvoRoUsageEvents.Where(e => e.AccountId == accountId).CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events count by account: {ex.Message}", ex);
        }
    }

    public async Task<Dictionary<TalvoRoUsageType, int>> GetUsageTypeDistributionAsync(
        DbObjectId? accountId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents.Where(_ => true);

            if (accountId.HasValue && !accountId.Value.IsNullOrEmpty())
            {
                query = query.Where(e => e.AccountId == accountId.Value);
            }

            if (fromDate.HasValue)
            {
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);
            }

            if (toDate.HasValue)
            {
                query = query.Where(e => e.EventTimestamp <= toDate.Value);
            }

            // Every matching document is loaded into memory and grouped client-side, so cost grows
            // with the number of matches in the date range.
            var events = await query.ToListAsync();
            
            // A usage type with no matching events is absent from the dictionary rather than
            // mapped to 0.
            return events.GroupBy(e => e.UsageType)
                        .ToDictionary(g => g.Key, g => g.Count());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage type distribution: {ex.Message}", ex);
        }
    }
}
