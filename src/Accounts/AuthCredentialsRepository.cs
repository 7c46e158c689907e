/*
 * Stores and updates each contact's authentication record in the platform database's
 * AuthCredentials collection. It covers lookups by contact, hashed token or refresh token,
 * upserting saves, failed-login lockout, scheduled clearing of expired tokens, and mail app
 * passwords kept as entries inside the record. Counters, lockout fields and token clearing are
 * changed through filtered server-side updates. App-password revocation, usage tracking and expiry
 * instead load the whole record, change it in memory and write the full document back with
 * ReplaceAsync.
 */
namespace TorroZo.Data.Platform.Accounts;

using Common;
using Restme.MongoDb;
using MongoDB.Bson;
using MongoDB.Driver;
using Common.Infrastructure;
using Common.Platform.Security;

public class AuthCredentialsRepository(PlatformDb dbCentre, IAppConfig appConfig)
    : PlatformDbRepository(dbCentre, appConfig)
{

    /// <summary>
    /// Takes the first record whose ContactId matches; when no record matches, FirstOrDefaultAsync
    /// yields no record rather than throwing.
    /// </summary>
    public async Task<AuthCredentials> GetByContactIdAsync(DbObjectId contactId)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .FirstOrDefaultAsync();
    }

    public async Task<bool> HasCredentialsAsync(DbObjectId contactId)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .AnyAsync();
    }

    public async Task<AuthCredentials> CreateAsync(AuthCredentials authCredentials)
    {
        // Only a record without an id is treated as new and gets a fresh id and Pending status.
        // One that already carries an id keeps its status and is written as-is, so it overwrites
        // the stored document with that id.
        if (authCredentials.Id.IsNullOrEmpty())
        {
            authCredentials.Id = DbObjectId.NewId();
            authCredentials.Status = EntityStatus.Pending;
        }

        return await SaveAsync(authCredentials);
    }

    public async Task<AuthCredentials> UpdateAsync(AuthCredentials authCredentials)
    {
        return await SaveAsync(authCredentials);
    }

    public async Task<AuthCredentials> SaveAsync(AuthCredentials authCredentials)
    {
        // With upsert true, the replacement inserts when no document has this id, which lets
        // CreateAsync and UpdateAsync share this one path; the same instance passed in is
        // returned.
        await DbCentre.AuthCredentials.ReplaceAsync(authCredentials, upsert: true);
        return authCredentials;
    }

    public async Task<AuthCredentials> GetByEmailVerificationTokenAsync(string hashedToken)
    {
        // The caller passes the already hashed token, matched against the stored hash. An expired
        // token finds nothing here even before CleanupExpiredTokensAsync has cleared it.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.EmailVerificationToken == hashedToken 
                && ac.EmailVerificationExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    public async Task<AuthCredentials> GetByPasswordResetTokenAsync(string hashedToken)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.PasswordResetToken == hashedToken 
                && ac.PasswordResetExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    public async Task<AuthCredentials> GetByRefreshTokenAsync(string refreshToken)
    {
        // The refresh token is compared exactly as given, with no hashing and no expiry check in
        // this query.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.RefreshToken == refreshToken)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Runtime query — finds credentials with expired tokens.
    /// </summary>
    public async Task<List<AuthCredentials>> GetExpiredTokensAsync()
    {
        // The same instant is used for both clauses. A record is returned if either token has
        // expired, even when the other one is still valid.
        var now = DateTime.UtcNow;
        
        return await DbCentre.AuthCredentials
            .Where(ac => 
                (ac.EmailVerificationExpiresUtc.HasValue 
                    && ac.EmailVerificationExpiresUtc < now)
                || (ac.PasswordResetExpiresUtc.HasValue 
                    && ac.PasswordResetExpiresUtc < now))
            .ToListAsync();
    }
    
    /// <summary>
    /// Cleanup expired tokens and clear them from credentials.
    /// </summary>
    public async Task CleanupExpiredTokensAsync()
    {
        var now = DateTime.UtcNow;
        
        // Clean up expired email verification tokens
        await DbCentre.AuthCredentials
            .Where(ac => ac.EmailVerificationToken != null
                && ac.EmailVerificationExpiresUtc < now)
            .UpdateAsync(update => update
                .Set(ac => ac.EmailVerificationToken, null)
                .Set(ac => ac.EmailVerificationExpiresUtc, null));
        
        // Clean up expired password reset tokens
        await DbCentre.AuthCredentials
            .Where(ac => ac.PasswordResetToken != null
                && ac.PasswordResetExpiresUtc < now)
            .UpdateAsync(update => update
                .Set(ac => ac.PasswordResetToken, null)
                .Set(ac => ac.PasswordResetExpiresUtc, null));
    }

    public async Task<bool> UnlockAccountAsync(DbObjectId authCredentialsId)
    {
        var result = await DbCentre.AuthCredentials
            .Where(ac => ac.Id == authCredentialsId)
            .UpdateAsync(update => update
                .Set(ac => ac.LockoutEndUtc, null)
                .Set(ac => ac.LockoutEnabled, false)
                .Set(ac => ac.AccessFailedCount, 0));

        // MatchedCount, so unlocking an account that is already unlocked also returns true; false
        // means that no document has this id.
        return result.MatchedCount > 0;
    }

    /// <summary>
    /// The new count is the caller's value plus one, written with Set rather than incremented, so
    /// the caller must pass the count it just read; a count that is no longer the stored one
    /// (another failure was recorded since) matches nothing and returns false. With 4 passed in, 5
    /// is stored, which meets the limit and locks the account until 30 minutes from now.
    /// </summary>
    public async Task<bool> RecordFailedLoginAttemptAsync(DbObjectId authCredentialsId, int currentFailedCount)
    {
        // Lock after 5 failed attempts for 30 minutes
        const int maxFailedAttempts = 5;
        const int lockoutMinutes = 30;

        var newFailedCount = currentFailedCount + 1;
        var result = await DbCentre.AuthCredentials
            .Where(ac => ac.Id == authCredentialsId && ac.AccessFailedCount == currentFailedCount)
            .UpdateAsync(update =>
            {
                var builder = update.Set(ac => ac.AccessFailedCount, newFailedCount);
                
                // The check is greater-or-equal, so each failure after the limit pushes the
                // lockout end forward again: passing 5 stores 6 and resets LockoutEndUtc to 30
                // minutes from now.
                if (newFailedCount >= maxFailedAttempts)
                {
                    builder = builder
                        .Set(ac => ac.LockoutEndUtc, DateTime.UtcNow.AddMinutes(lockoutMinutes))
                        .Set(ac => ac.LockoutEnabled, true);
                }

                return builder;
            });

        // False covers both an unknown id and a count that no longer matches the stored one.
        return result.ModifiedCount > 0;
    }

    public async Task<bool> RecordSuccessfulLoginAsync(DbObjectId authCredentialsId)
    {
        // LastLoginUtc and LoginCount always change, so any matched record counts as modified and
        // false means no record has this id. LoginCount is incremented on the server rather than
        // computed from a read value.
        var result = await DbCentre.AuthCredentials
            .Where(ac => ac.Id == authCredentialsId)
            .UpdateAsync(update => update
                .Set(ac => ac.LastLoginUtc, DateTime.UtcNow)
                .Inc(ac => ac.LoginCount, 1)
                .Set(ac => ac.AccessFailedCount, 0)
                .Set(ac => ac.LockoutEndUtc, null)
                .Set(ac => ac.LockoutEnabled, false));

        return result.ModifiedCount > 0;
    }

    public async Task<bool> DeleteByContactIdAsync(DbObjectId contactId)
    {
        // Removes every record with this ContactId, not just the first; true if at least one was
        // deleted.
        var result = await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .DeleteAsync();

        return result.DeletedCount > 0;
    }

    public async Task<bool> AddMailAppPasswordAsync(DbObjectId contactId, MailAppPassword mailAppPassword)
    {
        // The mail password becomes a generic AppPassword tagged with ServiceType "mail" and fixed
        // read and send scopes. Its protocols become AllowedOperations. The revoke, usage and
        // expiry methods below select entries by that "mail" tag.
        var appPassword = new AppPassword
        {
            Id = mailAppPassword.Id,
            HashedPassword = mailAppPassword.HashedPassword,
            Label = mailAppPassword.Label,
            ServiceType = "mail",
            AllowedOperations = mailAppPassword.AllowedProtocols,
            AllowedScopes = new List<string> { 
                "mail:read", 
                "mail:send" 
            },
            CreatedAt = mailAppPassword.CreatedAt,
            LastUsedAt = mailAppPassword.LastUsedAt,
            ExpiresAt = mailAppPassword.ExpiresAt,
            IsActive = mailAppPassword.IsActive,
            CreatedByIp = mailAppPassword.CreatedByIp,
            LastUsedIp = mailAppPassword.LastUsedIp,
            UsageCount = mailAppPassword.UsageCount
        };

        // The update applies to every record for the contact and also turns on
        // AllowAppPasswordAuth. AddToSet skips an entry equal to one already in the array, so
        // re-adding an identical entry while the flag is already on modifies nothing and returns
        // false.
        var result = await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .UpdateAsync(update => update
                .AddToSet(ac => ac.AppPasswords, appPassword)
                .Set(ac => ac.AllowAppPasswordAuth, true));

        return result.ModifiedCount > 0;
    }

    public async Task<bool> RevokeMailAppPasswordAsync(DbObjectId contactId, string appPasswordId)
    {
        // Revocation only sets IsActive to false, so the entry stays in the array and can still be
        // found by id.
        var credentials = await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .FirstOrDefaultAsync();

        if (credentials?.AppPasswords == null)
        {
            return false;
        }

        // Both the id and the "mail" type must match, so an app password for another service with
        // the same id is left alone.
        var appPassword = credentials.AppPasswords.FirstOrDefault(p => p.Id == appPasswordId && p.ServiceType == "mail");
        if (appPassword == null) return false;

        appPassword.IsActive = false;
        
        // The whole loaded record is written back without upsert, and the method returns true once
        // the entry was found in memory.
        await DbCentre.AuthCredentials.ReplaceAsync(credentials);
        
        return true;
    }

    public async Task<bool> UpdateMailAppPasswordLastUsedAsync(DbObjectId contactId, string appPasswordId, DateTime lastUsedAt, string ipAddress = null)
    {
        var credentials = await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .FirstOrDefaultAsync();

        if (credentials?.AppPasswords == null)
        {
            return false;
        }

        var appPassword = credentials.AppPasswords.FirstOrDefault(p => p.Id == appPasswordId && p.ServiceType == "mail");
        if (appPassword == null) return false;

        // ipAddress defaults to null, so a call that omits it clears the stored LastUsedIp;
        // UsageCount grows by one per call, for example 3 to 4.
        appPassword.LastUsedAt = lastUsedAt;
        appPassword.LastUsedIp = ipAddress;
        appPassword.UsageCount++;

        await DbCentre.AuthCredentials.ReplaceAsync(credentials);
        
        return true;
    }

    public async Task<List<AuthCredentials>> GetContactsWithExpiredAppPasswordsAsync()
    {
        var now = DateTime.UtcNow;
        
        // The filter works on the server. A record qualifies if at least one active mail password
        // has expired, and the whole record is returned with all of its entries.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.AppPasswords.Any(p => 
                p.ServiceType == "mail" && p.ExpiresAt.HasValue && p.ExpiresAt < now && p.IsActive))
            .ToListAsync();
    }

    public async Task CleanupExpiredAppPasswordsAsync()
    {
        var now = DateTime.UtcNow;
        
        var credentialsWithExpiredPasswords = await DbCentre.AuthCredentials
            .Where(ac => ac.AppPasswords.Any(p => 
                p.ServiceType == "mail" && p.ExpiresAt.HasValue && p.ExpiresAt < now && p.IsActive))
            .ToListAsync();

        foreach (var credentials in credentialsWithExpiredPasswords)
        {
            var modified = false;
            
            // The check is repeated per entry because the query returns whole records that may
            // also hold unexpired, inactive or non-mail passwords. In a record with one expired
            // and one valid mail password, only the expired one is deactivated.
            foreach (var appPassword in credentials.AppPasswords.Where(p => p.ServiceType == "mail"))
            {
                if (appPassword.ExpiresAt.HasValue && 
                    appPassword.ExpiresAt < now && 
                    appPassword.IsActive)
                {
                    appPassword.IsActive = false;
                    modified = true;
                }
            }
            
            // A record is written back only when at least one of its entries was deactivated in
            // the loop above.
            if (modified)
            {
                await DbCentre.AuthCredentials.ReplaceAsync(credentials);
            }
        }
    }
}
