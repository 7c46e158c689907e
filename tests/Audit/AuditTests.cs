/*
 * Exercises the audit repository and the index setup against the test database that DbTest
 * supplies. The repository test writes one entry and reads it back from the raw collection. The
 * index test runs EnsureIndexesAsync twice with a logger that captures every message. It then
 * lists the index names of each collection and counts the captured messages.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Data.Platform.Audit;
using TorroZo.Data.Platform.Biz;

namespace TorroZo.Data.Platform.Tests.Audit;

public class AuditLogRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Inserts_an_audit_entry()
    {
        var repository = new AuditLogRepository(Db, Config);

        await repository.InsertAsync(new AuditLog { EventType = "login", UserId = "u1", Success = true, RecordedAt = DateTime.UtcNow });

        // Reads the "audit_logs" collection directly rather than through the repository, so a
        // change to the collection name or the field mapping fails here.
        var stored = await Db.GetCollection<AuditLog>("audit_logs").Find(a => a.UserId == "u1").SingleAsync();
        Assert.Equal("login", stored.EventType);
    }
}

public class MongoIndexesTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Captures each formatted message in Written. IsEnabled returns true, so no level is filtered
    /// out, and scopes are ignored.
    /// </summary>
    private sealed class Lines : ILogger<MongoIndexes>
    {
        public List<string> Written { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> format)
            => Written.Add(format(state, error));
    }

    [Fact]
    public async Task Creates_the_indexes_of_all_eight_collections_and_logs_them()
    {
        var log = new Lines();
        var indexes = new MongoIndexes(Db, log);

        await indexes.EnsureIndexesAsync();
        // The second run must complete without throwing on indexes that already exist.
        await indexes.EnsureIndexesAsync();

        async Task<List<string>> Names(string collection)
            => (await (await Db.GetDatabase().GetCollection<BsonDocument>(collection).Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString).ToList();
        Assert.Contains("idx_name_text", await Names("products"));
        // With an expected value, Assert.Single passes only if exactly one listed name equals
        // "_id_".
        Assert.Single(await Names("products"), "_id_");
        Assert.Contains("idx_parent_region", await Names("categories"));
        Assert.Contains("idx_region_email", await Names("customers"));
        Assert.Contains("idx_orderNumber", await Names("orders"));
        Assert.Contains("idx_status", await Names("merchants"));
        Assert.Contains("idx_product_region", await Names("inventory"));
        Assert.Contains("idx_order_status", await Names("payments_domain"));
        Assert.Contains("idx_resourceType_resourceId_recordedAt", await Names("audit_logs"));
        Assert.Contains("Created 12 indexes for audit_logs", log.Written);
        // Each run is expected to write ten messages, so two runs give twenty. Any change to how
        // many lines a run logs changes this count.
        Assert.Equal(2 * 10, log.Written.Count);
    }
}
