/*
 * Tests the health-check repository: a plain select succeeds, and a more involved query returns
 * only recent active products.
 */
using TorroZo.Biz.Products;
using TorroZo.Data.Platform.Platform.HealthChecks;
using RecordStatus = TorroZo.Enums.RecordStatus;

namespace TorroZo.Data.Platform.Tests.HealthChecks;

public class HealthCheckRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Checks_a_select_and_a_query_of_recent_active_products()
    {
        var repository = new HealthCheckRepository(Db, Config);
        var now = DateTime.UtcNow;
        // Old is 40 days old and falls outside the query, and Off is inactive. The other two come
        // back oldest first: Second (3 days) before First (2 days).
        foreach (var (name, status, age) in new[] { ("Old", RecordStatus.Active, 40), ("Off", RecordStatus.Inactive, 1), ("First", RecordStatus.Active, 2), ("Second", RecordStatus.Active, 3) })
            await Db.Products.InsertAsync(new Product { Id = DbObjectId.NewId(), Name = name, Status = status, CreatedOnUtc = now.AddDays(-age) });

        Assert.True(await repository.SelectQueryCheckAsync());
        Assert.Equal(new[] { "Second", "First" }, (await repository.ComplexQueryCheckAsync()).Select(p => p.Name));
    }
}
