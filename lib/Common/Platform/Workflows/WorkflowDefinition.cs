namespace TorroZo.Common.Platform.Workflows;

/// <summary>
/// A merchant's workflow: what kind of entity it runs on, and the trigger (and trigger event)
/// that starts it.
/// </summary>
public class WorkflowDefinition
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public WorkflowEntityType EntityType { get; set; }

    public WorkflowTriggerType TriggerType { get; set; }

    public string? TriggerEvent { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class WorkflowDefinitionCollection : EntityCollection<WorkflowDefinition>
{
}

public enum WorkflowEntityType
{
    Order,
    Product,
    Customer,
    Return,
    Shipment
}

public enum WorkflowTriggerType
{
    Event,
    Manual,
    Scheduled
}
