/*
 * Tests the app client repository. A created client returns a secret that verifies until the
 * client is deactivated. Lookups by owner merchant, customer or website return active clients
 * only. One test follows a single client through creation, credential checks, lookup by public key
 * and deactivation. The other seeds active and deactivated clients to check the owner lookups.
 */
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Platform.Security.Requests;
using TorroZo.Data.Platform.Platform;

namespace TorroZo.Data.Platform.Tests.Platform;

public class AppClientRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_a_client_whose_secret_verifies_until_it_is_deactivated()
    {
        var repository = new AppClientRepository(Db, Config);
        var response = await repository.CreateAppClientAsync(new CreateAppClientRequest
        {
            Name = "Shop app", ClientType = AppClientType.MerchantApp, Scopes = new() { "orders" }
        });
        var client = response.AppClient;

        // The generated client id carries a prefix taken from the merchant client type.
        Assert.StartsWith("merchant-", client.ClientId);
        Assert.Equal(44, response.ClientSecret.Length);
        // Verification takes the client id and the plain secret from the create response, and on a
        // match returns the stored client.
        var verified = await repository.VerifyClientCredentialsAsync(client.ClientId, response.ClientSecret);
        Assert.Equal(client.Id, verified!.Id);
        // A successful verification records LastUsedOnUtc on the stored client.
        Assert.NotNull((await repository.GetByIdAsync(client.Id)).LastUsedOnUtc);
        // A secret with one extra character must not verify.
        Assert.Null(await repository.VerifyClientCredentialsAsync(client.ClientId, response.ClientSecret + "x"));
        // An unknown client id gives null, even with a valid secret.
        Assert.Null(await repository.VerifyClientCredentialsAsync("unknown", response.ClientSecret));
        Assert.Equal(client.Id, (await repository.GetByPublicApiKeyAsync(client.PublicApiKey!)).Id);

        // Deactivation returns true for an existing client and false for an id that matches
        // nothing.
        Assert.True(await repository.DeactivateAsync(client.Id));
        Assert.False(await repository.DeactivateAsync(DbObjectId.NewId()));
        // Once deactivated, the client fails verification and can no longer be found by its public
        // key.
        Assert.Null(await repository.VerifyClientCredentialsAsync(client.ClientId, response.ClientSecret));
        Assert.Null(await repository.GetByPublicApiKeyAsync(client.PublicApiKey!));
    }

    [Fact]
    public async Task Lists_the_active_clients_of_a_merchant_customer_or_website()
    {
        var repository = new AppClientRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var customer = DbObjectId.NewId();
        var website = DbObjectId.NewId();
        // One client carries all three owners, so each owner lookup below should return it.
        // OwnerMerchantId is passed as a string, while the customer and website ids are object
        // ids.
        var mine = await repository.CreateAppClientAsync(new CreateAppClientRequest
        {
            OwnerMerchantId = merchant.ToString(), OwnerCustomerId = customer, AssociatedWebsiteId = website
        });
        // A second client of the same merchant, deactivated below, to show that owner lookups skip
        // inactive clients.
        var gone = await repository.CreateAppClientAsync(new CreateAppClientRequest { OwnerMerchantId = merchant.ToString() });
        await repository.CreateAppClientAsync(new CreateAppClientRequest { OwnerMerchantId = DbObjectId.NewId().ToString() });
        await repository.DeactivateAsync(gone.AppClient.Id);

        Assert.Equal(mine.AppClient.Id, Assert.Single(await repository.GetByOwnerMerchantAsync(merchant)).Id);
        Assert.Equal(mine.AppClient.Id, Assert.Single(await repository.GetByOwnerCustomerAsync(customer)).Id);
        Assert.Equal(mine.AppClient.Id, Assert.Single(await repository.GetByWebsiteAsync(website)).Id);
        // Owner ids are matched per field, so a customer id used as a website id finds nothing.
        Assert.Empty(await repository.GetByWebsiteAsync(customer));
    }
}
