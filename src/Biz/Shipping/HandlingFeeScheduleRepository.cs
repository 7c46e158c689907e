/*
 * Keeps versioned handling fee schedules per tenant in the "handling_fee_schedules" collection.
 * Reads sort by Version descending, so the active lookup takes the highest active version and
 * listing returns the newest first. Saving looks the schedule up by id to choose between insert
 * and full replacement. Deleting removes every schedule of a tenant.
 */
using MongoDB.Driver;

using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;


namespace TorroZo.Data.Platform.Biz.Shipping;

public class HandlingFeeScheduleRepository : PlatformDbRepository<PlatformDb>, IHandlingFeeScheduleRepository
{
    public HandlingFeeScheduleRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    private IMongoCollection<HandlingFeeSchedule> Collection =>
        DbCentre.GetCollection<HandlingFeeSchedule>("handling_fee_schedules");


    public async Task<HandlingFeeSchedule> GetActiveAsync(string tenantId)
    {
        var filter = Builders<HandlingFeeSchedule>.Filter.Eq(s => s.TenantId, tenantId)
                   & Builders<HandlingFeeSchedule>.Filter.Eq(s => s.IsActive, true);

        // With active versions 2 and 3, version 3 is returned. The result is null when none is
        // active.
        return await Collection.Find(filter).SortByDescending(s => s.Version).FirstOrDefaultAsync();
    }


    public async Task<List<HandlingFeeSchedule>> ListAsync(string tenantId)
    {
        var filter = Builders<HandlingFeeSchedule>.Filter.Eq(s => s.TenantId, tenantId);
        return await Collection.Find(filter).SortByDescending(s => s.Version).ToListAsync();
    }


    public async Task<HandlingFeeSchedule> UpsertAsync(HandlingFeeSchedule schedule)
    {
        if (schedule == null) throw new ArgumentNullException(nameof(schedule));

        if (string.IsNullOrWhiteSpace(schedule.TenantId))
            throw new ArgumentException("TenantId is required");

        // A freshly assigned id leads to the insert branch below.
        if (schedule.Id.IsNullOrEmpty()) schedule.Id = DbObjectId.NewId();

        var existing = await Collection.Find(s => s.Id == schedule.Id).FirstOrDefaultAsync();
        if (existing == null)
        {
            await Collection.InsertOneAsync(schedule);
            return schedule;
        }

        var replaceResult = await Collection.ReplaceOneAsync(s => s.Id == schedule.Id, schedule);
        // A replacement identical to the stored document leaves ModifiedCount at 0, and then the
        // stored copy is returned instead of the argument.
        return replaceResult.ModifiedCount > 0 ? schedule : existing;
    }


    public async Task<bool> DeleteAsync(string tenantId)
    {
        var result = await Collection.DeleteManyAsync(s => s.TenantId == tenantId);
        return result.DeletedCount > 0;
    }
}
