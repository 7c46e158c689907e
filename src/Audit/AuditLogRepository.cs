/*
 * Writes audit log entries to the "audit_logs" MongoDB collection using the database handle from
 * the platform base repository.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Audit;

public class AuditLogRepository : PlatformDbRepository<PlatformDb>
{
    public AuditLogRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task InsertAsync(AuditLog auditLog, CancellationToken cancellationToken = default)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<AuditLog>("audit_logs");
            await collection.InsertOneAsync(auditLog, cancellationToken);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex,"Error inserting audit log: {EventType}", new object[] { auditLog.EventType });
            // Failures are logged with the event type and then rethrown, so callers still see the
            // original exception.
            throw;
        }
    }
}
