/*
 * Declares storage for per-tenant handling fee schedules; reads, listing and deletion take a
 * tenant id, while upsert takes the schedule.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

public interface IHandlingFeeScheduleRepository
{
    Task<HandlingFeeSchedule?> GetActiveAsync(string tenantId);
    Task<List<HandlingFeeSchedule>> ListAsync(string tenantId);
    Task<HandlingFeeSchedule> UpsertAsync(HandlingFeeSchedule schedule);
    Task<bool> DeleteAsync(string tenantId);
}
