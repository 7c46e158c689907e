namespace TorroZo.Common.Platform.Workflows;

/// <summary>One run of a workflow definition on one entity, and the state it has reached.</summary>
public class WorkflowInstance
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId WorkflowDefinitionId { get; set; }

    public WorkflowEntityType EntityType { get; set; }

    public DbObjectId EntityId { get; set; }

    public WorkflowInstanceStatus Status { get; set; }

    public string? CurrentStateId { get; set; }

    public DateTime StartedOnUtc { get; set; }

    public DateTime? CompletedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A merchant's instances, narrowed by each filter that is set; newest started first.</summary>
public class WorkflowInstanceQuery : EntityQuery
{
    public DbObjectId MerchantId { get; set; }

    public WorkflowEntityType? EntityType { get; set; }

    public DbObjectId? EntityId { get; set; }

    public DbObjectId? WorkflowDefinitionId { get; set; }

    public WorkflowInstanceStatus? Status { get; set; }

    public string? CurrentStateId { get; set; }

    public DateTime? StartedOnUtcFrom { get; set; }

    public DateTime? StartedOnUtcTo { get; set; }

    public bool? ExpectTotalCount { get; set; }
}

public class WorkflowInstanceCollection : EntityCollection<WorkflowInstance>
{
}

public enum WorkflowInstanceStatus
{
    Running,
    Waiting,
    Completed,
    Failed,
    Cancelled
}
