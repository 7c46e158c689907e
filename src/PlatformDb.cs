/*
 * Declares a platform database centre and an abstract repository base, both passing the app
 * configuration to their base classes.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform;

public class PlatformDb(IAppConfig appConfig) : DbCentre(appConfig)
{
    
}

/// <summary>
/// The constraint lets a repository use any DbCentre subtype, such as PlatformDb.
/// </summary>
public abstract class PlatformDbRepository<T>(T dbCentre, IAppConfig appConfig)
    : DataRepository<T>(dbCentre, appConfig) where T : DbCentre

{
    
}
