/*
 * Tests the workflow definition and instance repositories. Definitions are looked up by merchant,
 * entity type, trigger type and trigger event, and inactive ones are kept out of trigger lookups.
 * Instances are found by entity, definition and status, and searched a page at a time. Seed gives
 * both instance tests the same fixture: five instances for one merchant started a minute apart,
 * plus another merchant's instance on the same order. Reads by id also take a merchant and return
 * null for a different one.
 */
using TorroZo.Common.Platform.Workflows;
using TorroZo.Data.Platform.Workflows;

namespace TorroZo.Data.Platform.Tests.Workflows;

public class WorkflowDefinitionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Finds_a_merchants_active_workflows_for_a_trigger()
    {
        var repository = new WorkflowDefinitionRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        // Local factory: every definition shares the merchant, the entity type and the trigger
        // type, and differs only in trigger event and active flag.
        WorkflowDefinition Definition(string trigger, bool active = true) => new()
        {
            OwnerMerchantId = merchant, EntityType = WorkflowEntityType.Order, TriggerType = WorkflowTriggerType.Event,
            TriggerEvent = trigger, IsActive = active
        };
        var placed = await repository.InsertAsync(Definition("order.placed"));
        await repository.InsertAsync(Definition("order.shipped"));
        await repository.InsertAsync(Definition("order.placed", active: false));

        Assert.Equal(placed.Id, Assert.Single(await repository.GetActiveWorkflowsForTriggerAsync(
            merchant, WorkflowEntityType.Order, WorkflowTriggerType.Event, "order.placed")).Id);
        // An empty trigger event matches every active definition of that merchant, entity type and
        // trigger type: the two active ones.
        Assert.Equal(2, (await repository.GetActiveWorkflowsForTriggerAsync(merchant, WorkflowEntityType.Order, WorkflowTriggerType.Event, "")).Count);
        Assert.Null(await repository.GetByIdAsync(placed.Id, DbObjectId.NewId()));

        Assert.True(await repository.DeleteAsync(placed.Id));
        Assert.False(await repository.DeleteAsync(placed.Id));
        // After placed is deleted, the merchant still has two definitions, the inactive one
        // included, so this listing ignores IsActive.
        Assert.Equal(2, (await repository.GetByMerchantIdAsync(merchant)).Count);
    }
}

public class WorkflowInstanceRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test seeds under its own merchant,
    /// definition and order ids.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _definition = DbObjectId.NewId();
    private readonly DateTime _start = DateTime.UtcNow.AddHours(-1);
    private readonly DbObjectId _order = DbObjectId.NewId();

    private async Task<List<WorkflowInstance>> Seed(WorkflowInstanceRepository repository)
    {
        var instances = new List<WorkflowInstance>();
        // Instance i starts i minutes after _start. Instances 0 and 1 belong to _order, and only
        // instance 4 is Completed.
        for (var i = 0; i < 5; i++)
            instances.Add(await repository.InsertAsync(new WorkflowInstance
            {
                OwnerMerchantId = _merchant, WorkflowDefinitionId = _definition, EntityType = WorkflowEntityType.Order,
                EntityId = i < 2 ? _order : DbObjectId.NewId(), StartedOnUtc = _start.AddMinutes(i),
                Status = i == 4 ? WorkflowInstanceStatus.Completed : WorkflowInstanceStatus.Running
            }));
        // Another merchant's instance on the same order; merchant-scoped lookups must leave it
        // out.
        await repository.InsertAsync(new WorkflowInstance
        {
            OwnerMerchantId = DbObjectId.NewId(), EntityType = WorkflowEntityType.Order, EntityId = _order, StartedOnUtc = _start
        });
        return instances;
    }

    [Fact]
    public async Task Finds_a_merchants_instances_by_entity_definition_and_status()
    {
        var repository = new WorkflowInstanceRepository(Db, Config);
        var instances = await Seed(repository);

        // Only this merchant's two instances on _order are returned.
        Assert.Equal(2, (await repository.GetByEntityAsync(WorkflowEntityType.Order, _order, _merchant)).Count);
        Assert.Equal(5, (await repository.GetByDefinitionAsync(_definition, _merchant)).Count);
        Assert.Equal(instances[4].Id, Assert.Single(await repository.GetByStatusAsync(_merchant, WorkflowInstanceStatus.Completed)).Id);
        // The Running ones are instances 0 to 3.
        Assert.Equal(4, (await repository.GetByStatusAsync(_merchant, WorkflowInstanceStatus.Running)).Count);

        instances[0].Status = WorkflowInstanceStatus.Failed;
        await repository.UpdateAsync(instances[0]);
        Assert.Equal(WorkflowInstanceStatus.Failed, (await repository.GetByIdAsync(instances[0].Id, _merchant))!.Status);
        Assert.True(await repository.DeleteAsync(instances[0].Id));
        // A second delete of the same id reports false.
        Assert.False(await repository.DeleteAsync(instances[0].Id));
    }

    [Fact]
    public async Task Search_pages_newest_first_and_counts_every_match()
    {
        var repository = new WorkflowInstanceRepository(Db, Config);
        var instances = await Seed(repository);

        var page = (await repository.SearchAsync(new WorkflowInstanceQuery
        {
            MerchantId = _merchant, PageIndex = 1, PageSize = 2, ExpectTotalCount = true
        }))!;
        // Newest first, the order is 4, 3, 2, 1, 0. PageIndex counts from 0, so page 1 of size 2
        // holds instances 2 and 1.
        Assert.Equal(new[] { instances[2].Id, instances[1].Id }, page.Select(i => i.Id));
        // ExpectTotalCount asks for the count of every match, five, not just the page.
        Assert.Equal(5, page.TotalRecordsCount);

        var running = (await repository.SearchAsync(new WorkflowInstanceQuery
        {
            MerchantId = _merchant, Status = WorkflowInstanceStatus.Running, StartedOnUtcFrom = _start.AddMinutes(1), PageSize = 10
        }))!;
        Assert.Equal(new[] { instances[3].Id, instances[2].Id, instances[1].Id }, running.Select(i => i.Id));
        // Without ExpectTotalCount the total is left at 0.
        Assert.Equal(0, running.TotalRecordsCount);
    }
}
