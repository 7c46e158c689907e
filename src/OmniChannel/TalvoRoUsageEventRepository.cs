/*
 * Stores, queries and aggregates usage event records in the TalvoRoUsageEvents collection of the
 * platform database. Writes go through CreateAsync and UpdateAsync, which both persist with the
 * same ReplaceAsync call. The marking, bulk and multi-create methods loop over their input and
 * hand each record to those two methods one at a time, after looking it up with GetByIdAsync where
 * they start from ids. Reads add optional filters to a query, fetch the result with ToListAsync,
 * and then either wrap the list in a TalvoRoUsageEventCollection or aggregate it in memory. Every
 * method below the constructor catches any exception, including argument checks thrown inside its
 * own try block, and rethrows an InvalidOperationException with the original as inner exception.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository implementation for TalvoRo Usage Event management
/// </summary>
public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
{
    /// <summary>
    /// Both arguments go straight to the base constructor; this part of the class keeps no state of
    /// its own.
    /// </summary>
    public TalvoRoUsageEventRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    /// <summary>
    /// Creates a new TalvoRo Usage Event record
    /// </summary>
    public async Task<TalvoRoUsageEvent> CreateAsync(TalvoRoUsageEvent usageEvent)
    {
        try
        {
            // The null check sits inside the try block, so callers receive an
            // InvalidOperationException whose inner exception is this ArgumentNullException, not
            // the ArgumentNullException itself.
            if (usageEvent == null)
                throw new ArgumentNullException(nameof(usageEvent));

            // Ensure proper ID is set
            if (usageEvent.Id.IsNullOrEmpty())
                usageEvent.Id = DbObjectId.NewId();

            // Set required fields
            usageEvent.Status = EntityStatus.Active;
            
            // Set event timestamp if not set
            if (usageEvent.EventTimestamp == default)
                usageEvent.EventTimestamp = DateTime.UtcNow;

            // Create and Update persist through this same call with replaceIfExist set, so they
            // differ only in the preparation before it: Create fills a missing Id and
            // EventTimestamp and always overwrites Status with Active, whatever the caller had
            // set.
            await DbCentre.TalvoRoUsageEvents.ReplaceAsync(usageEvent, replaceIfExist: true);
            // The passed instance is modified in place and returned, so the caller's own object
            // carries the generated Id, the Status and the timestamp afterwards.
            return usageEvent;
        }
        catch (Exception ex)
        {
            // The wrapped message prefixes the original one, for example "Failed to create usage
            // event: " followed by the inner exception's text.
            throw new InvalidOperationException($"Failed to create usage event: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Updates an existing TalvoRo Usage Event record
    /// </summary>
    public async Task<TalvoRoUsageEvent> UpdateAsync(TalvoRoUsageEvent usageEvent)
    {
        try
        {
            if (usageEvent == null)
                throw new ArgumentNullException(nameof(usageEvent));

            // Unlike CreateAsync, an empty Id is rejected rather than generated, and no fields
            // such as Status or EventTimestamp are filled in before saving.
            if (usageEvent.Id.IsNullOrEmpty())
                throw new ArgumentException("Usage event ID cannot be null or empty for update operation", nameof(usageEvent));

            await DbCentre.TalvoRoUsageEvents.ReplaceAsync(usageEvent, replaceIfExist: true);
            return usageEvent;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update usage event: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Deletes an TalvoRo Usage Event record
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId usageEventId)
    {
        try
        {
            // An empty id returns false without touching the database, the same result a caller
            // sees when no record matched.
            if (usageEventId.IsNullOrEmpty())
                return false;

            var result = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.Id == usageEventId)
                .DeleteAsync();

            // True when at least one record was removed, false when the id matched nothing.
            return result.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete usage event: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets all TalvoRo Usage Event records
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetAllAsync()
    {
        try
        {
            // Loads every record at once with no paging, newest EventTimestamp first.
            var events = await DbCentre.TalvoRoUsageEvents
                .OrderByDescending(e => e.EventTimestamp)
                .ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            // A null or empty result yields an empty collection, so callers never receive null;
            // the other collection-returning methods follow the same pattern.
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get all usage events: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets TalvoRo Usage Events with filtering and pagination
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetUsageEventsAsync(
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
        string sortBy = null,
        string sortDirection = null)
    {
        try
        {
            // Where(_ => true) gives a query object that the optional filters below can reassign;
            // each supplied filter narrows the result further, so they combine with AND, and a
            // null argument places no restriction.
            var query = DbCentre.TalvoRoUsageEvents.Where(_ => true);

            // Apply filters
            if (accountId.HasValue)
                query = query.Where(e => e.AccountId == accountId.Value);

            if (merchantId.HasValue)
                query = query.Where(e => e.MerchantId == merchantId.Value);

            if (usageType.HasValue)
                query = query.Where(e => e.UsageType == usageType.Value);

            if (processed.HasValue)
                query = query.Where(e => e.IsProcessed == processed.Value);

            if (billingProcessed.HasValue)
                query = query.Where(e => e.IsProcessed == billingProcessed.Value);

            // The date and amount bounds are inclusive on both ends, so an event exactly at
            // fromDate or costing exactly minAmount is kept.
            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            if (minAmount.HasValue)
                query = query.Where(e => e.TotalCost >= minAmount.Value);

            if (maxAmount.HasValue)
                query = query.Where(e => e.TotalCost <= maxAmount.Value);

            // Apply sorting
            var direction = sortDirection?.ToLowerInvariant() == "desc" ? "desc" : "asc";
            
            // Any sortDirection other than "desc" in any letter case, including null, sorts
            // ascending; a null or unrecognised sortBy falls back to CreatedUtc. The "eventtype"
            // key sorts by EventName.
            query = sortBy?.ToLowerInvariant() switch
            {
                "eventtimestamp" => direction == "desc" 
                    ? query.OrderByDescending(e => e.EventTimestamp)
                    : query.OrderBy(e => e.EventTimestamp),
                "totalcost" => direction == "desc"
                    ? query.OrderByDescending(e => e.TotalCost)
                    : query.OrderBy(e => e.TotalCost),
                "eventtype" => direction == "desc"
                    ? query.OrderByDescending(e => e.EventName)
                    : query.OrderBy(e => e.EventName),
                "processedutc" => direction == "desc"
                    ? query.OrderByDescending(e => e.ProcessedUtc)
                    : query.OrderBy(e => e.ProcessedUtc),
                _ => direction == "desc"
                    ? query.OrderByDescending(e => e.CreatedUtc)
                    : query.OrderBy(e => e.CreatedUtc)
            };

            // Apply pagination
            var skip = (page - 1) * pageSize;
            // Paging is applied after sorting so that pages follow the chosen order. Example: page
            // 3 with pageSize 50 gives skip (3 - 1) * 50 = 100 and returns items 101 to 150 of the
            // sorted result.
            query = query.Skip(skip).Take(pageSize);

            var events = await query.ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets TalvoRo Usage Events by account ID
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetByAccountAsync(DbObjectId accountId)
    {
        try
        {
            // Returns all events of one account, newest EventTimestamp first, with no paging.
            var events = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId)
                .OrderByDescending(e => e.EventTimestamp)
                .ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events by account: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets TalvoRo Usage Events by usage type
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetByUsageTypeAsync(TalvoRoUsageType usageType)
    {
        try
        {
            // Returns all events of one usage type across every account, newest EventTimestamp
            // first.
            var events = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.UsageType == usageType)
                .OrderByDescending(e => e.EventTimestamp)
                .ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets events pending billing
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetEventsPendingBillingAsync(DbObjectId? accountId = null)
    {
        try
        {
            // Pending means IsProcessed is false; the optional account narrows the set, and
            // results run oldest CreatedUtc first so earlier events come out ahead.
            var query = DbCentre.TalvoRoUsageEvents
                .Where(e => !e.IsProcessed);

            if (accountId.HasValue)
                query = query.Where(e => e.AccountId == accountId.Value);

            var events = await query.OrderBy(e => e.CreatedUtc).ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events pending billing: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Marks events as processed
    /// </summary>
    public async Task<bool> MarkEventsAsBillingProcessedAsync(List<DbObjectId> eventIds, DateTime processedUtc)
    {
        try
        {
            if (eventIds?.Any() == false)
                return true;

            // Each id costs one lookup and one write, run one after another; ids whose lookup
            // returns null are skipped, and if a write throws, events saved in earlier iterations
            // keep their new state.
            foreach (var eventId in eventIds)
            {
                var usageEvent = await GetByIdAsync(eventId);
                if (usageEvent != null)
                {
                    usageEvent.IsProcessed = true;
                    usageEvent.ProcessedUtc = processedUtc;
                    await UpdateAsync(usageEvent);
                }
            }

            // Returns true whenever no exception was thrown, even when none of the ids matched a
            // record.
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to mark events as billing processed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets events for specific billing period
    /// </summary>
    public async Task<TalvoRoUsageEventCollection> GetEventsForBillingPeriodAsync(DbObjectId accountId, DateTime startDate, DateTime endDate)
    {
        try
        {
            // Both bounds are inclusive, so an event stamped exactly at endDate is included;
            // results run oldest EventTimestamp first.
            var events = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId &&
                           e.EventTimestamp >= startDate && 
                           e.EventTimestamp <= endDate)
                .OrderBy(e => e.EventTimestamp)
                .ToListAsync();
            
            var collection = new TalvoRoUsageEventCollection();
            if (events != null && events.Any())
                collection.AddRange(events);
                
            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get events for billing period: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Calculates total usage amount for account
    /// </summary>
    public async Task<decimal> CalculateTotalUsageAmountAsync(DbObjectId accountId, DateTime? fromDate = null, DateTime? toDate = null, TalvoRoUsageType? usageType = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId);

            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            if (usageType.HasValue)
                query = query.Where(e => e.UsageType == usageType.Value);

            // Matching events are loaded in full and summed in memory rather than in the database.
            // Example: costs of 1.50, 2.25 and 0.25 give 3.75, and no matching event gives 0.
            var events = await query.ToListAsync();
            return events?.Sum(e => e.TotalCost) ?? 0m;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to calculate total usage amount: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets usage summary for analytics
    /// </summary>
    public async Task<UsageSummary> GetUsageSummaryAsync(DbObjectId accountId, DateTime? fromDate = null, DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents
                .Where(e => e.AccountId == accountId);

            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await query.ToListAsync();
            
            // When nothing matches, a zeroed summary with empty dictionaries is returned instead
            // of null, so callers can read the dictionaries without a null check.
            if (events?.Any() != true)
            {
                return new UsageSummary
                {
                    AccountId = accountId,
                    TotalCost = 0,
                    TotalEvents = 0,
                    ProcessedEvents = 0,
                    BillingProcessedEvents = 0,
                    EventsByType = new Dictionary<TalvoRoUsageType, int>(),
                    CostByType = new Dictionary<TalvoRoUsageType, decimal>()
                };
            }

            // Both dictionaries group the same loaded list by UsageType, so a type with no events
            // has no key. Example: two events of one type costing 1.00 and 2.00 give a count of 2
            // and a cost of 3.00 under that key.
            return new UsageSummary
            {
                AccountId = accountId,
                TotalCost = events.Sum(e => e.TotalCost),
                TotalEvents = events.Count,
                ProcessedEvents = events.Count(e => e.IsProcessed),
                BillingProcessedEvents = events.Count(e => e.IsProcessed),
                EventsByType = events.GroupBy(e => e.UsageType)
                    .ToDictionary(g => g.Key, g => g.Count()),
                CostByType = events.GroupBy(e => e.UsageType)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.TotalCost))
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage summary: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets total count of usage events
    /// </summary>
    public async Task<long> GetTotalUsageEventsCountAsync()
    {
        try
        {
            // Counts in the database without loading documents, unlike the aggregate methods here
            // that fetch whole lists first.
            return await DbCentre.TalvoRoUsageEvents.CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total usage events count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets count of processed events
    /// </summary>
    public async Task<long> GetProcessedEventsCountAsync()
    {
        try
        {
            // Counts only records with IsProcessed set, across all accounts and dates.
            return await DbCentre.TalvoRoUsageEvents
                .Where(e => e.IsProcessed == true)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get processed events count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets count of usage events by type
    /// </summary>
    public async Task<Dictionary<TalvoRoUsageType, int>> GetUsageEventsCountByTypeAsync(DbObjectId? accountId = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents.Where(_ => true);

            if (accountId.HasValue)
                query = query.Where(e => e.AccountId == accountId.Value);

            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            // Grouping happens in memory after loading; types without events are absent from the
            // dictionary rather than mapped to zero.
            var events = await query.ToListAsync();
            
            return events?.GroupBy(e => e.UsageType)
                .ToDictionary(g => g.Key, g => g.Count()) ?? new Dictionary<TalvoRoUsageType, int>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get usage events count by type: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets top usage accounts
    /// </summary>
    public async Task<List<TopUsageAccount>> GetTopUsageAccountsAsync(int count = 10, DateTime? fromDate = null, DateTime? toDate = null)
    {
        try
        {
            var query = DbCentre.TalvoRoUsageEvents.Where(_ => true);

            if (fromDate.HasValue)
                query = query.Where(e => e.EventTimestamp >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(e => e.EventTimestamp <= toDate.Value);

            var events = await query.ToListAsync();
            
            // Grouping is by MerchantId. Example: a merchant with events costing 10 and 20 gets
            // TotalUsage 30, EventCount 2 and AverageEventAmount 15. Every group holds at least
            // one event, so Average always has input; a count of zero or less returns an empty
            // list, and equal totals keep the order in which the merchants first appear in the
            // loaded list.
            return events?.GroupBy(e => e.MerchantId)
                .Select(g => new TopUsageAccount
                {
                    MerchantId = g.Key,
                    TotalUsage = g.Sum(e => e.TotalCost),
                    EventCount = g.Count(),
                    AverageEventAmount = g.Average(e => e.TotalCost)
                })
                .OrderByDescending(t => t.TotalUsage)
                .Take(count)
                .ToList() ?? new List<TopUsageAccount>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get top usage accounts: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Creates multiple usage events
    /// </summary>
    public async Task<List<TalvoRoUsageEvent>> CreateMultipleAsync(List<TalvoRoUsageEvent> usageEvents)
    {
        try
        {
            if (usageEvents?.Any() == false)
                return new List<TalvoRoUsageEvent>();

            var createdEvents = new List<TalvoRoUsageEvent>();

            // Events are created one at a time through CreateAsync, so each receives the same
            // defaults; a failure stops the loop with earlier events already written, and the
            // message is wrapped twice, as in "Failed to create multiple usage events: Failed to
            // create usage event: ...".
            foreach (var usageEvent in usageEvents)
            {
                var createdEvent = await CreateAsync(usageEvent);
                createdEvents.Add(createdEvent);
            }

            return createdEvents;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to create multiple usage events: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk marks events as processed
    /// </summary>
    public async Task<bool> BulkMarkAsProcessedAsync(List<DbObjectId> eventIds, DateTime processedUtc)
    {
        try
        {
            if (eventIds?.Any() == false)
                return true;

            // Runs the same per-id lookup and save as MarkEventsAsBillingProcessedAsync and sets
            // the same two fields, with the same handling of null lookups and partial failure.
            foreach (var eventId in eventIds)
            {
                var usageEvent = await GetByIdAsync(eventId);
                if (usageEvent != null)
                {
                    usageEvent.IsProcessed = true;
                    usageEvent.ProcessedUtc = processedUtc;
                    await UpdateAsync(usageEvent);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk mark events as processed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk updates billing status for events
    /// </summary>
    public async Task<bool> BulkUpdateBillingStatusAsync(List<DbObjectId> eventIds, bool billingProcessed)
    {
        try
        {
            if (eventIds?.Any() == false)
                return true;

            foreach (var eventId in eventIds)
            {
                var usageEvent = await GetByIdAsync(eventId);
                if (usageEvent != null)
                {
                    // IsProcessed takes the flag's value either way, but ProcessedUtc is only
                    // written when the flag is true; clearing the flag leaves any earlier
                    // ProcessedUtc in place.
                    usageEvent.IsProcessed = billingProcessed;
                    
                    if (billingProcessed)
                    {
                        // The clock is read per event, so events updated in one call can carry
                        // slightly different timestamps.
                        usageEvent.ProcessedUtc = DateTime.UtcNow;
                    }
                    
                    await UpdateAsync(usageEvent);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update billing status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Deletes old processed events
    /// </summary>
    public async Task<int> DeleteOldProcessedEventsAsync(DateTime cutoffDate)
    {
        try
        {
            // Removes only processed events whose ProcessedUtc is strictly before cutoffDate;
            // processed events without a ProcessedUtc are kept.
            var result = await DbCentre.TalvoRoUsageEvents
                .Where(e => e.IsProcessed == true && 
                           e.ProcessedUtc.HasValue && 
                           e.ProcessedUtc.Value < cutoffDate)
                .DeleteAsync();

            // The deleted count from the result is cast to int for the return value.
            return (int)result.DeletedCount;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete old processed events: {ex.Message}", ex);
        }
    }
}
