/*
 * Stores and looks up app client records in the platform database's AppClients collection, by
 * internal id, client id, active public API key, owning merchant or customer, or associated
 * website. Creating a client generates a prefixed client id, a random secret and a URL-safe public
 * API key, and stores only a SHA-256 hash of the secret, handing the plain secret back in the
 * response. Credential checks hash the presented secret with the same helper and compare it to the
 * stored hash. Credential checks and deactivation both load the full record, change fields and
 * replace the stored document by id.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Platform.Security.Requests;
using TorroZo.Common.Platform.Security.Responses;
using TorroZo.Restme.MongoDb;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Platform;

public class AppClientRepository : PlatformDbRepository
{
    public AppClientRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<AppClient> GetByIdAsync(DbObjectId appClientId)
    {
        return await DbCentre.AppClients
            .Where(x => x.Id == appClientId)
            .FetchAsync();
    }

    /// <summary>
    /// Matches on the generated client id string rather than the database id;
    /// VerifyClientCredentialsAsync treats a null result as an unknown client.
    /// </summary>
    public async Task<AppClient> GetByClientIdAsync(string clientId)
    {
        return await DbCentre.AppClients
            .Where(x => x.ClientId == clientId)
            .FetchAsync();
    }

    /// <summary>
    /// Only clients with IsActive set match. When nothing matches, two more queries run purely for
    /// console output: a count of all clients and the same key lookup without the active filter.
    /// Exceptions are written to the console and rethrown unchanged.
    /// </summary>
    public async Task<AppClient> GetByPublicApiKeyAsync(string publicApiKey)
    {
        try
        {
            Console.WriteLine("[DEBUG] Searching for API key");
            var result = await DbCentre.AppClients
                .Where(x => x.PublicApiKey == publicApiKey && x.IsActive)
                .FetchAsync();
            
            if (result != null)
            {
                Console.WriteLine($"[DEBUG] Found API key for client: {result.ClientId}");
            }
            else
            {
                Console.WriteLine($"[DEBUG] API key not found");
                
                // Debug: count all app clients in DB
                var allClients = await DbCentre.AppClients.CountAsync();
                Console.WriteLine($"[DEBUG] Total app clients in database: {allClients}");
                
                // Check if there's an inactive one
                var inactiveClient = await DbCentre.AppClients
                    .Where(x => x.PublicApiKey == publicApiKey)
                    .FetchAsync();
                
                if (inactiveClient != null)
                {
                    Console.WriteLine($"[DEBUG] Found API key but IsActive={inactiveClient.IsActive}");
                }
                else
                {
                    Console.WriteLine($"[DEBUG] API key not found at all in database");
                }
            }
            
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Exception in GetByPublicApiKeyAsync: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Returns null for an unknown client, an inactive client or a wrong secret alike, so callers
    /// cannot tell these cases apart.
    /// </summary>
    public async Task<AppClient> VerifyClientCredentialsAsync(string clientId, string clientSecret)
    {
        var client = await GetByClientIdAsync(clientId);
        
        if (client == null || !client.IsActive)
            return null;
        
        // The stored hash is the Base64 text produced by HashClientSecret at creation, so both
        // sides must go through the same helper for the string comparison below to succeed.
        var clientSecretHash = HashClientSecret(clientSecret);
        
        if (client.ClientSecretHash != clientSecretHash)
            return null;
        
        // Update last used timestamp
        client.LastUsedOnUtc = DateTime.UtcNow;
        // Replaces the whole stored document with the loaded copy, whose only change is the
        // last-used time.
        await DbCentre.GetCollection<AppClient>()
            .ReplaceOneAsync(c => c.Id == client.Id, client);
        
        return client;
    }

    public async Task<CreateAppClientResponse> CreateAppClientAsync(CreateAppClientRequest request)
    {
        var clientId = GenerateClientId(request.ClientType);
        // The plain secret goes only into the response below; the entity built next receives just
        // its hash.
        var clientSecret = GenerateClientSecret();
        var clientSecretHash = HashClientSecret(clientSecret);
        
        var appClient = new AppClient
        {
            Id = DbObjectId.NewId(),
            ClientId = clientId,
            ClientSecretHash = clientSecretHash,
            Name = request.Name,
            Description = request.Description,
            ClientType = request.ClientType,
            GrantTypes = request.GrantTypes,
            Scopes = request.Scopes,
            RedirectUris = request.RedirectUris,
            AccessTokenLifetimeSeconds = request.AccessTokenLifetimeSeconds,
            RefreshTokenLifetimeSeconds = request.RefreshTokenLifetimeSeconds,
            RateLimitPerSecond = request.RateLimitPerSecond,
            PublicApiKey = GeneratePublicApiKey(),
            WhitelistedDomains = request.WhitelistedDomains,
            EnforceOriginValidation = request.EnforceOriginValidation,
            RequireApiKey = request.RequireApiKey,
            OwnerMerchantId = request.OwnerMerchantId,
            OwnerCustomerId = request.OwnerCustomerId,
            AssociatedWebsiteId = request.AssociatedWebsiteId,
            AssociatedSalesChannelId = request.AssociatedSalesChannelId,
            CreatedByContactId = request.CreatedByContactId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        await DbCentre.GetCollection<AppClient>()
            .InsertOneAsync(appClient);

        return new CreateAppClientResponse
        {
            AppClient = appClient,
            ClientSecret = clientSecret
        };
    }

    public async Task<List<AppClient>> GetByOwnerMerchantAsync(DbObjectId merchantId)
    {
        // Keys are stored field names, and only active clients are returned. The merchant id is
        // matched in its string form, while the customer and website filters below pass the id
        // value itself.
        var filter = new Dictionary<string, object>
        {
            ["ownerMerchantId"] = merchantId.ToString(),
            ["isActive"] = true
        };

        return await DbCentre.AppClients.Query(filter).ToListAsync();
    }

    public async Task<List<AppClient>> GetByOwnerCustomerAsync(DbObjectId customerId)
    {
        var filter = new Dictionary<string, object>
        {
            ["ownerCustomerId"] = customerId,
            ["isActive"] = true
        };

        return await DbCentre.AppClients.Query(filter).ToListAsync();
    }

    public async Task<List<AppClient>> GetByWebsiteAsync(DbObjectId websiteId)
    {
        var filter = new Dictionary<string, object>
        {
            ["associatedWebsiteId"] = websiteId,
            ["isActive"] = true
        };

        return await DbCentre.AppClients.Query(filter).ToListAsync();
    }

    /// <summary>
    /// Returns false only when no record has the id. An already inactive client is written again
    /// and still yields true.
    /// </summary>
    public async Task<bool> DeactivateAsync(DbObjectId appClientId)
    {
        var appClient = await GetByIdAsync(appClientId);
        
        if (appClient == null)
            return false;
        
        appClient.IsActive = false;
        appClient.UpdatedOnUtc = DateTime.UtcNow;
        
        await DbCentre.GetCollection<AppClient>()
            .ReplaceOneAsync(c => c.Id == appClient.Id, appClient);
        
        return true;
    }

    /// <summary>
    /// Example: MerchantApp gives "merchant-" followed by the first 16 hex characters of a
    /// dash-free GUID, 25 characters in all. Any unlisted type gets the "app" prefix. No uniqueness
    /// check against stored clients is made here.
    /// </summary>
    private string GenerateClientId(AppClientType clientType)
    {
        var prefix = clientType switch
        {
            AppClientType.InternalApp => "oe-internal",
            AppClientType.MerchantApp => "merchant",
            AppClientType.CustomerApp => "customer",
            _ => "app"
        };
        
        var randomString = Guid.NewGuid().ToString("N")[..16];
        return $"{prefix}-{randomString}";
    }

    /// <summary>
    /// 32 bytes from the cryptographic generator encode to 44 Base64 characters, the last being one
    /// '=' pad.
    /// </summary>
    private string GenerateClientSecret()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// 24 bytes encode to exactly 32 Base64 characters with no padding. Replacing '+' and '/' makes
    /// the key safe to place in URLs and headers.
    /// </summary>
    private string GeneratePublicApiKey()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[24];
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    /// <summary>
    /// Deterministic: the same secret always yields the same 44-character Base64 digest, which lets
    /// verification recompute and compare it.
    /// </summary>
    private string HashClientSecret(string clientSecret)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(clientSecret);
        var hashBytes = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hashBytes);
    }
}
