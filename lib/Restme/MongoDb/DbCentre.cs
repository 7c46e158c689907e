using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Restme.MongoDb;

/// <summary>The platform database's named sets of entities, each a query over its own collection.</summary>
public class DbCentre(IAppConfig appConfig) : MongoDbCentre(appConfig)
{
    public IMongoQuery<Address> Addresses => GetQuery<Address>();

    public IMongoQuery<Country> Countries => GetQuery<Country>();

    public IMongoQuery<Currency> Currencies => GetQuery<Currency>();

    public IMongoQuery<Language> Languages => GetQuery<Language>();

    // Accounts (issue 3)
    public IMongoQuery<TorroZo.Common.Platform.Security.AuthCredentials> AuthCredentials
        => GetQuery<TorroZo.Common.Platform.Security.AuthCredentials>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.Contact> Contacts => GetQuery<TorroZo.Common.Platform.Accounts.Contact>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Customers.Customer> Customers
        => GetQuery<TorroZo.Common.Platform.Biz.Customers.Customer>();

    public IMongoQuery<Tag<TorroZo.Common.Platform.Biz.Customers.CustomerGroupData>> CustomerGroups
        => GetQuery<Tag<TorroZo.Common.Platform.Biz.Customers.CustomerGroupData>>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.Merchant> Merchants => GetQuery<TorroZo.Common.Platform.Accounts.Merchant>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.SocialIdentity> SocialIdentities
        => GetQuery<TorroZo.Common.Platform.Accounts.SocialIdentity>();
}
