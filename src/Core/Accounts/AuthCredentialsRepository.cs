using MongoDB.Driver;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Core.Accounts;

/// <summary>
/// Data access for sign-in credentials, one record per contact as the lookups and the delete
/// assume. Lockout state lives in AccessFailedCount, LockoutEnabled and LockoutEndUtc, which the
/// login, failure and unlock methods keep in step.
/// </summary>
public class AuthCredentialsRepository : PlatformDbRepository
{
    public AuthCredentialsRepository(PlatformAppConfig appConfig) : base(appConfig)
    {
        
    }

    /// <summary>
    /// Gets authentication credentials for the user with the specified contact ID.
    /// </summary>
    /// <param name="contactId">The contact ID to retrieve auth credentials for.</param>
    /// <returns>An AuthCredentials object or null if not found.</returns>
    public async Task<AuthCredentials> GetByContactIdAsync(DbObjectId contactId)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .FirstOrDefaultAsync();
    }

   

    /// <summary>
    /// Checks if user has authentication credentials set up.
    /// </summary>
    /// <param name="contactId">The contact ID to check.</param>
    /// <returns>True if credentials exist, false otherwise.</returns>
    public async Task<bool> HasCredentialsAsync(DbObjectId contactId)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.ContactId == contactId)
            .AnyAsync();
    }

    /// <summary>
    /// Creates a new authentication credentials record.
    /// </summary>
    /// <param name="authCredentials">The authentication credentials to create.</param>
    /// <returns>The created authentication credentials.</returns>
    public async Task<AuthCredentials> CreateAsync(AuthCredentials authCredentials)
    {
        // Always assigns a fresh id, so the upsert in SaveAsync inserts rather than replacing an
        // existing record.
        authCredentials.Id = DbObjectId.NewId();
        return await SaveAsync(authCredentials);
    }

    /// <summary>
    /// Updates an existing authentication credentials record.
    /// </summary>
    /// <param name="authCredentials">The authentication credentials to update.</param>
    /// <returns>The updated authentication credentials.</returns>
    public async Task<AuthCredentials> UpdateAsync(AuthCredentials authCredentials)
    {
        return await SaveAsync(authCredentials);
    }

    /// <summary>
    /// Saves authentication credentials using upsert operation.
    /// </summary>
    /// <param name="authCredentials">The authentication credentials to save.</param>
    /// <returns>The saved authentication credentials.</returns>
    public async Task<AuthCredentials> SaveAsync(AuthCredentials authCredentials)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentials.Id);
        
        // Upsert keyed on Id replaces the whole document, so any field left unset on the object is
        // overwritten in storage.
        await collection.ReplaceOneAsync(
            filter,
            authCredentials,
            new ReplaceOptions { IsUpsert = true });
            
        return authCredentials;
    }

    /// <summary>
    /// Gets authentication credentials by email verification token.
    /// </summary>
    /// <param name="hashedToken">The hashed verification token to search for.</param>
    /// <returns>An AuthCredentials object or null if not found.</returns>
    public async Task<AuthCredentials> GetByEmailVerificationTokenAsync(string hashedToken)
    {
        // The stored token is a hash, so callers must hash the raw token the same way before
        // calling; a token past its expiry is treated as not found.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.EmailVerificationToken == hashedToken && 
                        ac.EmailVerificationExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets authentication credentials by password reset token.
    /// </summary>
    /// <param name="hashedToken">The hashed reset token to search for.</param>
    /// <returns>An AuthCredentials object or null if not found.</returns>
    public async Task<AuthCredentials> GetByPasswordResetTokenAsync(string hashedToken)
    {
        return await DbCentre.AuthCredentials
            .Where(ac => ac.PasswordResetToken == hashedToken && 
                        ac.PasswordResetExpiresUtc > DateTime.UtcNow)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets authentication credentials by refresh token.
    /// </summary>
    /// <param name="refreshToken">The refresh token to search for.</param>
    /// <returns>An AuthCredentials object or null if not found.</returns>
    public async Task<AuthCredentials> GetByRefreshTokenAsync(string refreshToken)
    {
        // Unlike the verification and reset lookups, this compares the raw value and checks no
        // expiry.
        return await DbCentre.AuthCredentials
            .Where(ac => ac.RefreshToken == refreshToken)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets all credentials with expired email verification or password reset tokens for cleanup purposes.
    /// </summary>
    /// <returns>List of authentication credentials with expired tokens.</returns>
    public async Task<List<AuthCredentials>> GetExpiredTokensAsync()
    {
        var now = DateTime.UtcNow;
        // Returns records with either kind of token expired; a record found here may still hold a
        // live token of the other kind.
        return await DbCentre.AuthCredentials.Where(
                ac => (ac.EmailVerificationExpiresUtc != null && ac.EmailVerificationExpiresUtc < now) ||
                      (ac.PasswordResetExpiresUtc != null && ac.PasswordResetExpiresUtc < now))
            .ToListAsync();
    }

    /// <summary>
    /// Cleans up expired tokens from authentication credentials.
    /// </summary>
    public async Task CleanupExpiredTokensAsync()
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var now = DateTime.UtcNow;
        
        // Clean up expired email verification tokens
        var emailVerificationFilter = Builders<AuthCredentials>.Filter.And(
            Builders<AuthCredentials>.Filter.Ne(ac => ac.EmailVerificationToken, null),
            Builders<AuthCredentials>.Filter.Lt(ac => ac.EmailVerificationExpiresUtc, now)
        );
        
        // Token and expiry are nulled together so the record keeps no half-cleared token pair.
        var emailVerificationUpdate = Builders<AuthCredentials>.Update
            .Set(ac => ac.EmailVerificationToken, null)
            .Set(ac => ac.EmailVerificationExpiresUtc, null);
            
        // Each token kind is cleared by its own update so an expired reset token does not wipe a
        // live verification token, or the reverse. The two updates are not atomic together.
        await collection.UpdateManyAsync(emailVerificationFilter, emailVerificationUpdate);
        
        // Clean up expired password reset tokens
        var passwordResetFilter = Builders<AuthCredentials>.Filter.And(
            Builders<AuthCredentials>.Filter.Ne(ac => ac.PasswordResetToken, null),
            Builders<AuthCredentials>.Filter.Lt(ac => ac.PasswordResetExpiresUtc, now)
        );
        
        var passwordResetUpdate = Builders<AuthCredentials>.Update
            .Set(ac => ac.PasswordResetToken, null)
            .Set(ac => ac.PasswordResetExpiresUtc, null);
            
        await collection.UpdateManyAsync(passwordResetFilter, passwordResetUpdate);
    }

    /// <summary>
    /// Unlocks an account.
    /// </summary>
    /// <param name="authCredentialsId">The auth credentials ID to unlock.</param>
    /// <returns>True if successful.</returns>
    public async Task<bool> UnlockAccountAsync(DbObjectId authCredentialsId)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId);
        var update = Builders<AuthCredentials>.Update
            .Set(ac => ac.LockoutEndUtc, null)
            .Set(ac => ac.LockoutEnabled, false)
            .Set(ac => ac.AccessFailedCount, 0);
            
        var result = await collection.UpdateOneAsync(filter, update);
        // MatchedCount, so unlocking a record that is already unlocked also returns true; false
        // means the id was not found.
        return result.MatchedCount > 0;
    }

    /// <summary>
    /// Records a failed login attempt.
    /// </summary>
    /// <param name="authCredentialsId">The auth credentials ID.</param>
    /// <param name="currentFailedCount">The current failed count.</param>
    /// <returns>True if successful.</returns>
    public async Task<bool> RecordFailedLoginAttemptAsync(DbObjectId authCredentialsId, int currentFailedCount)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        // The filter also matches the count the caller read, so a write from a stale read (another
        // failure was recorded since) matches nothing instead of overwriting that count.
        var filter = Builders<AuthCredentials>.Filter.And(
            Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId),
            Builders<AuthCredentials>.Filter.Eq(ac => ac.AccessFailedCount, currentFailedCount));
        
        var newFailedCount = currentFailedCount + 1;
        var update = Builders<AuthCredentials>.Update
            .Set(ac => ac.AccessFailedCount, newFailedCount);
            
        // Enable lockout if threshold is reached (5 failed attempts)
        if (newFailedCount >= 5)
        {
            // The fifth consecutive failure (count 4 passed in, 5 written) locks for 30 minutes
            // from now; every later failure pushes LockoutEndUtc out another 30 minutes.
            update = update.Set(ac => ac.LockoutEndUtc, DateTime.UtcNow.AddMinutes(30))
                          .Set(ac => ac.LockoutEnabled, true);
        }
            
        // ModifiedCount is zero when no record matches, so false means the id was not found or its
        // count is no longer the one the caller read.
        var result = await collection.UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Records a successful login.
    /// </summary>
    /// <param name="authCredentialsId">The auth credentials ID.</param>
    /// <returns>True if successful.</returns>
    public async Task<bool> RecordSuccessfulLoginAsync(DbObjectId authCredentialsId)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = Builders<AuthCredentials>.Filter.Eq(ac => ac.Id, authCredentialsId);
        
        // A successful login clears all lockout state, so a full unlock happens here as well as in
        // UnlockAccountAsync.
        var update = Builders<AuthCredentials>.Update
            .Set(ac => ac.LastLoginUtc, DateTime.UtcNow)
            .Inc(ac => ac.LoginCount, 1)
            .Set(ac => ac.AccessFailedCount, 0)
            .Set(ac => ac.LockoutEndUtc, null)
            .Set(ac => ac.LockoutEnabled, false);
            
        var result = await collection.UpdateOneAsync(filter, update);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Deletes authentication credentials by contact ID.
    /// </summary>
    /// <param name="contactId">The contact ID.</param>
    /// <returns>True if deleted, false otherwise.</returns>
    public async Task<bool> DeleteByContactIdAsync(DbObjectId contactId)
    {
        var collection = DbCentre.GetCollection<AuthCredentials>();
        var filter = Builders<AuthCredentials>.Filter.Eq(ac => ac.ContactId, contactId);
        
        // Removes at most one record; if a contact somehow had several, the rest remain.
        var result = await collection.DeleteOneAsync(filter);
        return result.DeletedCount > 0;
    }
}
