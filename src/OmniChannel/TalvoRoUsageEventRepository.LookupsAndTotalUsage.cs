using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel
{
    /// <summary>
    /// Repository implementation for TalvoRoUsageEvent entities
    /// Handles MongoDB operations for usage event management and analytics
    /// </summary>
    public partial class TalvoRoUsageEventRepository : PlatformDbRepository, ITalvoRoUsageEventRepository
    {
        /// <summary>
        /// Gets usage events for an account
        /// </summary>
        /// <param name="accountId">Account ID filter</param>
        /// <returns>Collection of usage events</returns>
        public async Task<TalvoRoUsageEventCollection> GetUsageEventsByAccountAsync(TorroZo.DbObjectId accountId)
        {
            try
            {
                // An empty or null account id yields an empty collection instead of a query, so
                // callers never receive null.
                if (accountId.IsNullOrEmpty())
                    return new TalvoRoUsageEventCollection();

                // Newest events come first.
                var events = await DbCentre.TalvoRoUsageEvents
                    .Where(e => e.AccountId == accountId)
                    .OrderByDescending(e => e.EventTimestamp)
                    .ToListAsync();

                var collection = new TalvoRoUsageEventCollection();
                if (events != null && events.Any())
                {
                    collection.AddRange(events);
                }

                return collection;
            }
            catch (Exception ex)
            {
                // Every failure, including driver and query errors, is rethrown as
                // InvalidOperationException with the original kept as the inner exception.
                throw new InvalidOperationException($"Failed to get usage events by account: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets usage events by merchant account
        /// </summary>
        /// <param name="merchantId">Merchant account ID</param>
        /// <returns>Collection of usage events</returns>
        public async Task<TalvoRoUsageEventCollection> GetUsageEventsByMerchantAsync(TorroZo.DbObjectId merchantId)
        {
            try
            {
                if (merchantId.IsNullOrEmpty())
                    return new TalvoRoUsageEventCollection();

                var events = await DbCentre.TalvoRoUsageEvents
                    .Where(e => e.MerchantId == merchantId)
                    .OrderByDescending(e => e.EventTimestamp)
                    .ToListAsync();

                var collection = new TalvoRoUsageEventCollection();
                if (events != null && events.Any())
                {
                    collection.AddRange(events);
                }

                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get usage events by merchant: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets usage event by ID
        /// </summary>
        /// <param name="usageEventId">Usage event ID</param>
        /// <returns>Usage event or null if not found</returns>
        public async Task<TalvoRoUsageEvent> GetByIdAsync(TorroZo.DbObjectId usageEventId)
        {
            try
            {
                // A missing id returns null, the same result as an id with no matching event.
                if (usageEventId.IsNullOrEmpty())
                    return null;

                return await DbCentre.TalvoRoUsageEvents
                    .Where(e => e.Id == usageEventId)
                    .FetchAsync();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get usage event by ID: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets total usage amount for an account within a date range
        /// </summary>
        /// <param name="accountId">Account ID</param>
        /// <param name="fromDate">Start date</param>
        /// <param name="toDate">End date</param>
        /// <param name="usageType">Usage type filter</param>
        /// <returns>Total usage amount</returns>
        public async Task<decimal> GetTotalUsageAmountAsync(
            TorroZo.DbObjectId accountId,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            TalvoRoUsageType? usageType = null)
        {
            try
            {
                // An empty account id totals to zero rather than failing.
                if (accountId.IsNullOrEmpty())
                    return 0;

                var query = DbCentre.TalvoRoUsageEvents
                    .Where(e => e.AccountId == accountId);

                // Both date bounds are inclusive, so an event stamped exactly at fromDate or
                // toDate is counted. Each omitted bound leaves that side open.
                if (fromDate.HasValue)
                    query = query.Where(e => e.EventTimestamp >= fromDate.Value);

                if (toDate.HasValue)
                    query = query.Where(e => e.EventTimestamp <= toDate.Value);

                if (usageType.HasValue)
                    query = query.Where(e => e.UsageType == usageType.Value);

                // All matching events are loaded and summed in memory, so the cost grows with the
                // number of events in the range.
                var events = await query.ToListAsync();
                // No matching events gives zero. For example, events costing 1.50 and 2.25 total
                // 3.75, summed in decimal with no rounding.
                return events?.Sum(e => e.TotalCost) ?? 0;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to calculate total usage amount: {ex.Message}", ex);
            }
        }
    }
}
