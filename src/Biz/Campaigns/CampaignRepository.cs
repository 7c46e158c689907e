/*
 * Stores Campaign documents in the "campaigns" collection, which is fetched from the base class's
 * database handle on every call. Each method catches any exception, logs it with its inputs, and
 * returns a fallback instead of throwing. Lookups and creation return null, update and delete
 * return false, and listing returns an empty list.
 */
using MongoDB.Driver;
using TorroZo.Biz.Campaigns;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Campaigns;

public class CampaignRepository : PlatformDbRepository<PlatformDb>, ICampaignRepository
{
    public CampaignRepository(
        PlatformDb dbCentre,
        TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<Campaign> GetByIdAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Campaign>("campaigns");
            // If building the DbObjectId from a malformed id throws, the catch below turns that
            // into a null result.
            return await collection.FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error fetching campaign by id: {Id}", new object[] { id });
            return null;
        }
    }

    public async Task<List<Campaign>> ListAsync(int page = 1, int pageSize = 20, string search = null, string type = null, string status = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Campaign>("campaigns");
            // Loads every campaign with a match-all filter, then filters and pages in memory, so
            // the cost grows with the collection size rather than the page size.
            var items = await collection.FindAsync(e => true);
            var list = items.ToList();

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Case-insensitive substring match on Name, done by lowering both sides.
                var searchLower = search.ToLower();
                list = list.Where(e => 
                    e.Name.ToLower().Contains(searchLower)).ToList();
            }

            if (!string.IsNullOrWhiteSpace(type))
            {
                // Type and Status are compared by their string form, ignoring case, so "active"
                // matches a value whose ToString is "Active".
                list = list.Where(e => 
                    e.Type.ToString().Equals(type, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                list = list.Where(e => 
                    e.Status.ToString().Equals(status, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Pagination
            var skip = (page - 1) * pageSize;
            // Example: page 3 with pageSize 20 skips 40 filtered items and takes up to the next
            // 20; page 0 gives a negative skip, which Skip treats as skipping nothing.
            return list.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error listing campaigns: page={Page}, search={Search}, type={Type}, status={Status}", 
                new object[] { page, search, type, status });
            return new List<Campaign>();
        }
    }

    public async Task<Campaign> CreateAsync(Campaign campaign)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Campaign>("campaigns");
            await collection.InsertOneAsync(campaign);
            return campaign;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error creating campaign: {Name}", new object[] { campaign.Name });
            return null;
        }
    }

    public async Task<bool> UpdateAsync(Campaign campaign)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Campaign>("campaigns");
            await collection.ReplaceOneAsync(
                e => e.Id == campaign.Id, campaign);
            // True only means no exception occurred. The replace result is not inspected, so an id
            // that matches no document still reports true, and the same holds for delete below.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error updating campaign: {Id}", new object[] { campaign.Id });
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Campaign>("campaigns");
            await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error deleting campaign: {Id}", new object[] { id });
            return false;
        }
    }
}
