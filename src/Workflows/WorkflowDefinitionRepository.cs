using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Workflows;

/// <summary>
/// Repository for working with workflow definitions.
/// </summary>
public class WorkflowDefinitionRepository : PlatformDbRepository
{
    public WorkflowDefinitionRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Gets a workflow definition by its ID.
    /// </summary>
    /// <param name="definitionId">The definition ID</param>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>The workflow definition if found</returns>
    public async Task<WorkflowDefinition?> GetByIdAsync(DbObjectId definitionId, DbObjectId merchantId)
    {
        // Matching on the owner as well as the id means another merchant's definition id yields
        // null rather than that definition.
        return await base.DbCentre.WorkflowDefinitions
            .Where(w => w.Id == definitionId && w.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// Gets all workflow definitions for a merchant.
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>List of workflow definitions</returns>
    public async Task<List<WorkflowDefinition>> GetByMerchantIdAsync(DbObjectId merchantId)
    {
        var result = await base.DbCentre.WorkflowDefinitions
            .Where(w => w.OwnerMerchantId == merchantId)
            .FetchAsync<WorkflowDefinition, WorkflowDefinitionCollection>(false);
        
        // A null result from the fetch becomes an empty list, so callers never receive null.
        return result?.ToList() ?? new List<WorkflowDefinition>();
    }

    /// <summary>
    /// Gets active workflow definitions for a specific trigger event.
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <param name="entityType">The entity type</param>
    /// <param name="triggerType">The trigger type</param>
    /// <param name="triggerEvent">The trigger event name</param>
    /// <returns>List of matching workflow definitions</returns>
    public async Task<List<WorkflowDefinition>> GetActiveWorkflowsForTriggerAsync(
        DbObjectId merchantId,
        WorkflowEntityType entityType,
        WorkflowTriggerType triggerType,
        string triggerEvent)
    {
        var query = base.DbCentre.WorkflowDefinitions
            .Where(w => w.OwnerMerchantId == merchantId
                     && w.IsActive
                     && w.EntityType == entityType
                     && w.TriggerType == triggerType);

        // A null or empty event leaves the event filter off, so every active definition for the
        // entity and trigger type matches, whatever its event.
        if (!string.IsNullOrEmpty(triggerEvent))
        {
            query = query.Where(w => w.TriggerEvent == triggerEvent);
        }

        var result = await query.FetchAsync<WorkflowDefinition, WorkflowDefinitionCollection>(false);
        return result?.ToList() ?? new List<WorkflowDefinition>();
    }

    /// <summary>
    /// Creates a new workflow definition.
    /// </summary>
    /// <param name="definition">The workflow definition to create</param>
    /// <returns>The created workflow definition</returns>
    public async Task<WorkflowDefinition> InsertAsync(WorkflowDefinition definition)
    {
        // Only an empty id gets a new one; an id the caller already set is kept, so inserting it
        // again replaces that document.
        if (definition.Id == DbObjectId.Empty)
        {
            definition.Id = DbObjectId.NewId();
        }
        
        // Both times are set here, so any value the caller set is overwritten and a new definition
        // starts with them equal.
        definition.CreatedOnUtc = DateTime.UtcNow;
        definition.UpdatedOnUtc = DateTime.UtcNow;
        
        // The true flag is the only difference from the update call, which passes false.
        await base.DbCentre.WorkflowDefinitions.ReplaceAsync(definition, true);
        return definition;
    }

    /// <summary>
    /// Updates a workflow definition.
    /// </summary>
    /// <param name="definition">The workflow definition to update</param>
    /// <returns>The updated workflow definition</returns>
    public async Task<WorkflowDefinition> UpdateAsync(WorkflowDefinition definition)
    {
        // CreatedOnUtc is not touched here, so the whole-document replace keeps whatever value the
        // passed object holds.
        definition.UpdatedOnUtc = DateTime.UtcNow;
        await base.DbCentre.WorkflowDefinitions.ReplaceAsync(definition, false);
        return definition;
    }

    /// <summary>
    /// Deletes a workflow definition.
    /// </summary>
    /// <param name="definitionId">The definition ID</param>
    /// <returns>True if deleted successfully</returns>
    public async Task<bool> DeleteAsync(DbObjectId definitionId)
    {
        // This filter has no merchant check, unlike the lookups; the id alone decides what is
        // removed.
        var result = await base.DbCentre.WorkflowDefinitions
            .Where(w => w.Id == definitionId)
            .DeleteAsync<WorkflowDefinition>();
        // False when no document had this id.
        return result.DeletedCount > 0;
    }
}
