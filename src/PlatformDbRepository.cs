using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform;

/// <summary>
/// Base for repositories over the platform database; it only passes the database and configuration
/// on to the shared repository base.
/// </summary>
public class PlatformDbRepository : DataRepository<PlatformDb>
{
    public PlatformDbRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>For a repository built from the configuration alone: it opens its own PlatformDb.</summary>
    public PlatformDbRepository(TorroZo.Common.Platform.Global.PlatformAppConfig appConfig) : this(new PlatformDb(appConfig), appConfig)
    {
    }
}
