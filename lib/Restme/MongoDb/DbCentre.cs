using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Restme.MongoDb;

/// <summary>The platform database's named sets of entities, each a query over its own collection.</summary>
public class DbCentre(IAppConfig appConfig) : MongoDbCentre(appConfig)
{
    public IMongoQuery<Address> Addresses => GetQuery<Address>();

    public IMongoQuery<Country> Countries => GetQuery<Country>();

    public IMongoQuery<Currency> Currencies => GetQuery<Currency>();

    public IMongoQuery<Language> Languages => GetQuery<Language>();

    // OmniChannel: TalvoRo accounts and usage events (issue 8)
    public IMongoQuery<TalvoRoAccount> TalvoRoAccounts => GetQuery<TalvoRoAccount>();

    public IMongoQuery<TalvoRoUsageEvent> TalvoRoUsageEvents => GetQuery<TalvoRoUsageEvent>();
}
