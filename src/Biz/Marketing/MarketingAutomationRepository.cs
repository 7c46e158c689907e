/*
 * Stores and reads marketing automations in the platform database, each scoped to an owning
 * merchant. CreateAsync and UpdateAsync stamp timestamps on the caller's object and write it back
 * with the same ReplaceAsync call. GetPagedAsync and GetCountAsync apply one shared filter, so a
 * caller can page through results and show a matching total. Reads and deletes by id also require
 * the merchant id, so they never touch another merchant's automation.
 */
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Marketing
{
    public class MarketingAutomationRepository : PlatformDbRepository
    {
        public MarketingAutomationRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
        {
        }

        /// <summary>
        /// Creates a new automation
        /// </summary>
        public async Task<MarketingAutomation> CreateAsync(MarketingAutomation automation, DbObjectId userId)
        {
            // Only an automation with an empty Id gets a new Id and CreatedOnUtc; one that already
            // has an Id keeps its creation time, so it is written here much as UpdateAsync would
            // write it.
            if (automation.Id == DbObjectId.Empty)
            {
                automation.Id = DbObjectId.NewId();
                automation.CreatedOnUtc = DateTime.UtcNow;
            }

            automation.UpdatedOnUtc = DateTime.UtcNow;
            await DbCentre.MarketingAutomations.ReplaceAsync(automation, true);
            
            return automation;
        }

        /// <summary>
        /// Gets paginated automations for a merchant
        /// </summary>
        public async Task<List<MarketingAutomation>> GetPagedAsync(
            DbObjectId merchantId,
            int page,
            int pageSize,
            AutomationStatus? status = null,
            AutomationType? automationType = null,
            string[] tags = null)
        {
            // page is taken as 1-based: page 1 skips nothing, and page 3 with pageSize 20 skips 40
            // and returns items 41 to 60.
            var skip = (page - 1) * pageSize;
            // A null status or type skips that test, and a null or empty tags array skips tag
            // filtering. Otherwise an automation matches when it shares at least one tag with the
            // array. Results come newest first by CreatedOnUtc, which keeps page boundaries
            // stable.
            return await DbCentre.MarketingAutomations
                .Where(a => a.OwnerMerchantId == merchantId 
                           && (status == null || a.Status == status)
                           && (automationType == null || a.TriggerType == automationType)
                           && (tags == null || tags.Length == 0 || (a.Tags != null && a.Tags.Any(t => tags.Contains(t)))))
                .SortByDescending(a => a.CreatedOnUtc)
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync();
        }

        /// <summary>
        /// Gets total count of automations for a merchant with filters
        /// </summary>
        public async Task<long> GetCountAsync(
            DbObjectId merchantId,
            AutomationStatus? status = null,
            AutomationType? automationType = null,
            string[] tags = null)
        {
            // This repeats the GetPagedAsync filter without sort or paging; the two must change
            // together, or the totals will not match the pages.
            return await DbCentre.MarketingAutomations
                .Where(a => a.OwnerMerchantId == merchantId 
                           && (status == null || a.Status == status)
                           && (automationType == null || a.TriggerType == automationType)
                           && (tags == null || tags.Length == 0 || (a.Tags != null && a.Tags.Any(t => tags.Contains(t)))))
                .CountAsync();
        }

        /// <summary>
        /// Gets an automation by ID
        /// </summary>
        public async Task<MarketingAutomation> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        {
            return await DbCentre.MarketingAutomations
                .Where(a => a.Id == id && a.OwnerMerchantId == merchantId)
                .FetchAsync();
        }

        /// <summary>
        /// Updates an automation
        /// </summary>
        public async Task<MarketingAutomation> UpdateAsync(MarketingAutomation automation)
        {
            // Only UpdatedOnUtc is set here; Id and CreatedOnUtc are written exactly as the caller
            // supplies them.
            automation.UpdatedOnUtc = DateTime.UtcNow;
            await DbCentre.MarketingAutomations.ReplaceAsync(automation, true);
            return automation;
        }

        /// <summary>
        /// Deletes an automation
        /// </summary>
        public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        {
            var result = await DbCentre.MarketingAutomations
                .Where(a => a.Id == id && a.OwnerMerchantId == merchantId)
                .DeleteAsync();
            
            // Returns false when no automation matched both the id and the merchant.
            return result.DeletedCount > 0;
        }

        /// <summary>
        /// Gets all active automations for a merchant
        /// </summary>
        public async Task<List<MarketingAutomation>> GetActiveAutomationsAsync(DbObjectId merchantId)
        {
            // There is no paging or sort here, so this returns every active automation of the
            // merchant.
            return await DbCentre.MarketingAutomations
                .Where(a => a.OwnerMerchantId == merchantId && a.Status == AutomationStatus.Active)
                .ToListAsync();
        }
    }
}
