/*
 * Stores and queries workflow instances in the platform database's WorkflowInstances collection.
 * Every read is limited to one merchant's instances, either by a fixed filter (id, entity,
 * definition or status) or by the optional filters of a search query. The list lookups return an
 * empty list rather than null when the fetch yields nothing. Writes stamp the audit timestamps
 * before replacing the whole document. Deletion is by id alone.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Workflows;

public class WorkflowInstanceRepository : PlatformDbRepository
{
    public WorkflowInstanceRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Matches the id together with the merchant, so an id owned by another merchant yields no
    /// instance.
    /// </summary>
    public async Task<WorkflowInstance?> GetByIdAsync(DbObjectId instanceId, DbObjectId merchantId)
    {
        return await DbCentre.WorkflowInstances
            .Where(w => w.Id == instanceId && w.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<List<WorkflowInstance>> GetByEntityAsync(WorkflowEntityType entityType, DbObjectId entityId,
        DbObjectId merchantId)
    {
        var instances = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId
                        && w.EntityType == entityType
                        && w.EntityId == entityId)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        // A null fetch result becomes an empty list, so callers can enumerate without a null
        // check.
        return instances?.ToList() ?? new List<WorkflowInstance>();
    }

    public async Task<List<WorkflowInstance>> GetByDefinitionAsync(DbObjectId workflowDefinitionId,
        DbObjectId merchantId)
    {
        var instances = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId
                        && w.WorkflowDefinitionId == workflowDefinitionId)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        return instances?.ToList() ?? new List<WorkflowInstance>();
    }

    public async Task<List<WorkflowInstance>> GetByStatusAsync(DbObjectId merchantId, WorkflowInstanceStatus status)
    {
        var instances = await DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == merchantId && w.Status == status)
            .FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(false);

        return instances?.ToList() ?? new List<WorkflowInstance>();
    }

    /// <summary>
    /// Each filter set on the query adds one more condition, and all conditions must hold. For
    /// example, if only StartedOnUtcFrom is set, the result is that merchant's instances started at
    /// or after that moment.
    /// </summary>
    public async Task<WorkflowInstanceCollection?> SearchAsync(WorkflowInstanceQuery query)
    {
        var dbQuery = DbCentre.WorkflowInstances
            .Where(w => w.OwnerMerchantId == query.MerchantId);

        if (query.EntityType.HasValue)
            dbQuery = dbQuery.Where(w => w.EntityType == query.EntityType.Value);

        if (query.EntityId.IsNotNullOrEmpty())
            dbQuery = dbQuery.Where(w => w.EntityId == query.EntityId);

        if (query.WorkflowDefinitionId.IsNotNullOrEmpty())
            dbQuery = dbQuery.Where(w => w.WorkflowDefinitionId == query.WorkflowDefinitionId);

        if (query.Status.HasValue)
            dbQuery = dbQuery.Where(w => w.Status == query.Status.Value);

        if (!string.IsNullOrEmpty(query.CurrentStateId))
            dbQuery = dbQuery.Where(w => w.CurrentStateId == query.CurrentStateId);

        // Both date bounds are inclusive, so setting From and To to the same instant matches
        // instances started exactly then.
        if (query.StartedOnUtcFrom.HasValue)
            dbQuery = dbQuery.Where(w => w.StartedOnUtc >= query.StartedOnUtcFrom.Value);

        if (query.StartedOnUtcTo.HasValue)
            dbQuery = dbQuery.Where(w => w.StartedOnUtc <= query.StartedOnUtcTo.Value);

        // Ordering comes before paging, so page 0 holds the most recently started instances.
        dbQuery = dbQuery.OrderByDescending(w => w.StartedOnUtc);

        return await dbQuery.FetchAsync<WorkflowInstance, WorkflowInstanceCollection>(
            query.PageIndex, query.PageSize, query.ExpectTotalCount ?? false);
    }

    public async Task<WorkflowInstance> InsertAsync(WorkflowInstance instance)
    {
        // An id the caller already set is kept, and only an empty id gets a fresh one.
        if (instance.Id == DbObjectId.Empty)
            instance.Id = DbObjectId.NewId();

        // CreatedOnUtc is always overwritten here, even if the caller set it.
        instance.CreatedOnUtc = DateTime.UtcNow;
        instance.UpdatedOnUtc = DateTime.UtcNow;

        await DbCentre.WorkflowInstances.ReplaceAsync(instance, upsert: true);
        return instance;
    }

    public async Task<WorkflowInstance> UpdateAsync(WorkflowInstance instance)
    {
        instance.UpdatedOnUtc = DateTime.UtcNow;
        // Upsert is off, so an instance with no stored match is not created here.
        await DbCentre.WorkflowInstances.ReplaceAsync(instance, upsert: false);
        return instance;
    }

    public async Task<bool> DeleteAsync(DbObjectId instanceId)
    {
        var result = await DbCentre.WorkflowInstances.Where(w => w.Id == instanceId).DeleteAsync();
        // True only when at least one document was removed; an unknown id gives false.
        return result.DeletedCount > 0;
    }
}
