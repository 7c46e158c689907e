using TorroZo.Common.Infrastructure;

namespace TorroZo.Restme.MongoDb;

/// <summary>The base of every repository: the database it works on and the configuration it logs to.</summary>
public abstract class DataRepository<TDbCentre>(TDbCentre dbCentre, IAppConfig appConfig) where TDbCentre : DbCentre
{
    protected TDbCentre DbCentre { get; } = dbCentre;

    protected IAppConfig AppConfig { get; } = appConfig;
}
