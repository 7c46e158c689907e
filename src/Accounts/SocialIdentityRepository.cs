/*
 * Stores and queries records that link a contact to an external sign-in provider, in the social
 * identities collection of the platform database. Every lookup returns only records flagged
 * active, so the two deactivate methods work as a soft delete: they clear the flag and leave the
 * documents in place. CreateAsync stamps a new id, the link and use times and the active flag,
 * then passes the record to SaveAsync, which replaces the whole document by id or inserts it.
 * Token and last-used updates set single fields in place without loading the record first.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Accounts;

public class SocialIdentityRepository : PlatformDbRepository
{
    public SocialIdentityRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    #region Social Identity Creation and Linking
    /// <summary>
    /// Takes the first active match for the contact and provider, or the default value when none
    /// matches.
    /// </summary>
    public async Task<SocialIdentity> GetByContactAndProviderAsync(DbObjectId contactId, SocialProvider provider)
           => await DbCentre.SocialIdentities
                .Where(si => si.ContactId == contactId && si.Provider == provider && si.IsActive)
                .FirstOrDefaultAsync();

    public async Task<SocialIdentity> GetByProviderUserIdAsync(SocialProvider provider, string providerUserId)
        => await DbCentre.SocialIdentities
            .Where(si => si.Provider == provider && si.ProviderUserId == providerUserId && si.IsActive)
            .FirstOrDefaultAsync();

    public async Task<List<SocialIdentity>> GetByContactIdAsync(DbObjectId contactId)
        => await DbCentre.SocialIdentities
            .Where(si => si.ContactId == contactId && si.IsActive)
            .ToListAsync();

    public async Task<SocialIdentity> GetByProviderEmailAsync(SocialProvider provider, string email)
        => await DbCentre.SocialIdentities
            .Where(si => si.Provider == provider && si.Email == email && si.IsActive)
            .FirstOrDefaultAsync();

    public async Task<SocialIdentity> CreateAsync(SocialIdentity socialIdentity)
    {
        // Any id the caller set is overwritten, so with the upsert in SaveAsync a create always
        // inserts a new document.
        socialIdentity.Id = DbObjectId.NewId();
        socialIdentity.LinkedOnUtc = DateTime.UtcNow;
        socialIdentity.LastUsedUtc = DateTime.UtcNow;
        socialIdentity.IsActive = true;

        return await SaveAsync(socialIdentity);
    }

    public async Task<SocialIdentity> UpdateAsync(SocialIdentity socialIdentity)
    {
        return await SaveAsync(socialIdentity);
    }

    public async Task<SocialIdentity> SaveAsync(SocialIdentity socialIdentity)
    {
        // A known id has its whole document replaced, so fields left unset on the passed object
        // are overwritten as well.
        await DbCentre.SocialIdentities.ReplaceAsync(socialIdentity, isUpsert: true);
        return socialIdentity;
    }

    public async Task<bool> DeactivateAsync(DbObjectId socialIdentityId)
    {
        var result = await DbCentre.SocialIdentities
            .Where(si => si.Id == socialIdentityId)
            .UpdateAsync(update => update.Set(si => si.IsActive, false));

        // ModifiedCount counts only documents that actually changed, so an unknown or already
        // inactive id gives false.
        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeactivateByContactAndProviderAsync(DbObjectId contactId, SocialProvider provider)
    {
        // Inactive matches are selected too, but they are not changed, so they do not count toward
        // the result.
        var result = await DbCentre.SocialIdentities
            .Where(si => si.ContactId == contactId && si.Provider == provider)
            .UpdateAsync(update => update.Set(si => si.IsActive, false));

        return result.ModifiedCount > 0;
    }

    public async Task UpdateLastUsedAsync(DbObjectId socialIdentityId)
    {
        await DbCentre.SocialIdentities
            .Where(si => si.Id == socialIdentityId)
            .SetAsync(
                si => si.LastUsedUtc,
                DateTime.UtcNow);
    }

    public async Task UpdateTokensAsync(DbObjectId socialIdentityId, string accessToken, string refreshToken, DateTime expiresUtc)
    {
        // Sets the three token fields and LastUsedUtc in one update.
        await DbCentre.SocialIdentities
            .Where(si => si.Id == socialIdentityId)
            .UpdateAsync(update => update
                .Set(si => si.AccessToken, accessToken)
                .Set(si => si.RefreshToken, refreshToken)
                .Set(si => si.TokenExpiresUtc, expiresUtc)
                .Set(si => si.LastUsedUtc, DateTime.UtcNow));
    }

    public async Task<bool> IsEmailLinkedAsync(string email)
        => await DbCentre.SocialIdentities
            .Where(si => si.Email == email && si.IsActive)
            .AnyAsync();

    public async Task<List<SocialIdentity>> GetExpiredTokensAsync()
    {
        // Records with no expiry time are left out by the HasValue test.
        var now = DateTime.UtcNow;
        return await DbCentre.SocialIdentities
            .Where(si => si.IsActive && si.TokenExpiresUtc.HasValue && si.TokenExpiresUtc < now)
            .ToListAsync();
    }
    #endregion Social Identity Creation and Linking
}
