/*
 * Stores and reads usage events in the "talvoro_usage_events" MongoDB collection, fetching the
 * collection handle from DbCentre anew in each method. Lookup, listing, insert and delete catch
 * any exception, log it through AppConfig and return a fallback (null, an empty list or false)
 * instead of throwing, so a caller cannot tell a failure from a missing record. The spending total
 * drops errors without logging and reports zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.OmniChannel
{
    public class TalvoRoUsageEventRepository : PlatformDbRepository<PlatformDb>, ITalvoRoUsageEventRepository
    {
        public TalvoRoUsageEventRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig) { }

        public async Task<TalvoRoUsageEvent> GetByIdAsync(string id)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<TalvoRoUsageEvent>("talvoro_usage_events");
                // The string id is converted to DbObjectId inside the filter; if that conversion
                // throws, the catch logs it and returns null, the same result as no match.
                return await collection.FindOneAsync(e => e.Id == new DbObjectId(id));
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching usage event by id: {Id}", id);
                return null;
            }
        }

        public async Task<List<TalvoRoUsageEvent>> ListAsync(int page = 1, int pageSize = 20, string accountId = null, string eventType = null)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<TalvoRoUsageEvent>("talvoro_usage_events");
                // Filtering and paging run in memory over every document in the collection, not in
                // the database query.
                var all = (await collection.FindAsync(e => true)).ToList();

                // The account filter compares the string form of AccountId with the argument; a
                // null or whitespace filter is skipped.
                if (!string.IsNullOrWhiteSpace(accountId))
                    all = all.Where(e => e.AccountId.ToString() == accountId).ToList();

                if (!string.IsNullOrWhiteSpace(eventType))
                    all = all.Where(e => e.EventType == eventType).ToList();

                // Pages start at 1: page 3 with pageSize 20 skips 40 and takes items 41 to 60.
                // Page 0 gives a skip of -20, which Skip treats as 0.
                var skip = (page - 1) * pageSize;
                return all.Skip(skip).Take(pageSize).ToList();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error listing usage events: page={Page}, accountId={AccountId}", page, accountId);
                return new List<TalvoRoUsageEvent>();
            }
        }

        public async Task<TalvoRoUsageEvent> CreateAsync(TalvoRoUsageEvent evt)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<TalvoRoUsageEvent>("talvoro_usage_events");
                await collection.InsertOneAsync(evt);
                // Returns the same instance that was passed in once the insert completes.
                return evt;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error creating usage event: {EventType}", evt.EventType);
                return null;
            }
        }

        public async Task<bool> DeleteAsync(string id)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<TalvoRoUsageEvent>("talvoro_usage_events");
                await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
                // True only means no exception was thrown; it is also returned when no document
                // matched the id.
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error deleting usage event: {Id}", id);
                return false;
            }
        }

        public async Task<decimal> TotalSpentAsync(string accountId)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<TalvoRoUsageEvent>("talvoro_usage_events");
                var all = (await collection.FindAsync(e => e.AccountId.ToString() == accountId)).ToList();
                // Reversed events are left out. An account with no events sums to 0, and any
                // exception also yields 0.
                return all.Where(e => !e.IsReversed).Sum(e => e.Amount);
            }
            catch { return 0; }
        }
    }
}
