/*
 * Stores and queries social login links in MongoDB, each tying a provider account, its email and
 * its tokens to a contact. Reads go through the DbCentre.SocialIdentities queryable and filter to
 * IsActive records. Writes go through the raw collection, either as whole-document upserts or as
 * single-field updates. Deactivation is a soft delete: the record stays in the collection with
 * IsActive set to false, so the active-only lookups no longer return it.
 */
using MongoDB.Driver;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Core.Accounts;

public class SocialIdentityRepository : PlatformDbRepository
{
	public SocialIdentityRepository(PlatformAppConfig appConfig) : base(appConfig)
	{
	}

	/// <summary>
	/// No sort is applied, so if more than one active record matches, whichever the driver returns
	/// first is used.
	/// </summary>
	public async Task<SocialIdentity?> GetByProviderUserIdAsync(
		SocialProvider provider,
		string         providerUserId)
	{
		return await DbCentre.SocialIdentities
			.Where(si => si.Provider       == provider &&
			             si.ProviderUserId == providerUserId &&
			             si.IsActive)
			.FirstOrDefaultAsync();
	}

	public async Task<SocialIdentity?> GetByContactAndProviderAsync(
		DbObjectId     contactId,
		SocialProvider provider)
	{
		return await DbCentre.SocialIdentities
			.Where(si => si.ContactId == contactId &&
			             si.Provider  == provider &&
			             si.IsActive)
			.FirstOrDefaultAsync();
	}

	public async Task<List<SocialIdentity>> GetByContactIdAsync(DbObjectId contactId)
	{
		return await DbCentre.SocialIdentities
			.Where(si => si.ContactId == contactId && si.IsActive)
			.ToListAsync();
	}

	/// <summary>
	/// The email is matched by exact equality against the stored string, with no normalisation of
	/// case or whitespace.
	/// </summary>
	public async Task<SocialIdentity?> GetByProviderEmailAsync(
		SocialProvider provider,
		string         email)
	{
		return await DbCentre.SocialIdentities
			.Where(si => si.Provider == provider &&
			             si.Email    == email &&
			             si.IsActive)
			.FirstOrDefaultAsync();
	}

	/// <summary>
	/// Any Id already set by the caller is overwritten, so this always inserts a new document. The
	/// two timestamps come from separate UtcNow reads and can differ slightly.
	/// </summary>
	public async Task<SocialIdentity> CreateAsync(SocialIdentity socialIdentity)
	{
		socialIdentity.Id              = DbObjectId.NewId();
		socialIdentity.LinkedOnUtc     = DateTime.UtcNow;
		socialIdentity.LastUsedUtc     = DateTime.UtcNow;
		socialIdentity.IsActive        = true;

		return await SaveAsync(socialIdentity);
	}

	public async Task<SocialIdentity> UpdateAsync(SocialIdentity socialIdentity)
	{
		return await SaveAsync(socialIdentity);
	}

	/// <summary>
	/// The replace is upserted on Id: the whole stored document is replaced by this object, or
	/// inserted if no document has that Id. Fields left unset on the object overwrite the stored
	/// values. The same instance is returned.
	/// </summary>
	public async Task<SocialIdentity> SaveAsync(SocialIdentity socialIdentity)
	{
		await DbCentre.GetCollection<SocialIdentity>()
			.ReplaceOneAsync(
				Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentity.Id),
				socialIdentity,
				new ReplaceOptions { IsUpsert = true });

		return socialIdentity;
	}

	/// <summary>
	/// ModifiedCount counts only documents actually changed, so an unknown Id or an already
	/// inactive record gives false.
	/// </summary>
	public async Task<bool> DeactivateAsync(DbObjectId socialIdentityId)
	{
		var collection = DbCentre.GetCollection<SocialIdentity>();
		var filter     = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
		var update     = Builders<SocialIdentity>.Update.Set(si => si.IsActive, false);

		var result = await collection.UpdateOneAsync(filter, update);
		return result.ModifiedCount > 0;
	}

	public async Task<bool> DeactivateByContactAndProviderAsync(
		DbObjectId     contactId,
		SocialProvider provider)
	{
		var collection = DbCentre.GetCollection<SocialIdentity>();
		var filter     = Builders<SocialIdentity>.Filter.And(
			Builders<SocialIdentity>.Filter.Eq(si => si.ContactId, contactId),
			Builders<SocialIdentity>.Filter.Eq(si => si.Provider,  provider));
		var update     = Builders<SocialIdentity>.Update.Set(si => si.IsActive, false);

		// UpdateManyAsync changes every matching document; this filter ignores IsActive, so with
		// several links for the same contact and provider every active one is deactivated, and
		// the result is false only when none was active.
		var result = await collection.UpdateManyAsync(filter, update);
		return result.ModifiedCount > 0;
	}

	/// <summary>
	/// The update result is not checked, so an unknown Id does nothing and raises no error.
	/// </summary>
	public async Task UpdateLastUsedAsync(DbObjectId socialIdentityId)
	{
		var collection = DbCentre.GetCollection<SocialIdentity>();
		var filter     = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
		var update     = Builders<SocialIdentity>.Update.Set(si => si.LastUsedUtc, DateTime.UtcNow);

		await collection.UpdateOneAsync(filter, update);
	}

	/// <summary>
	/// A null refreshToken is written as null and clears any stored refresh token. LastUsedUtc is
	/// also moved to now.
	/// </summary>
	public async Task UpdateTokensAsync(
		DbObjectId socialIdentityId,
		string     accessToken,
		string?    refreshToken,
		DateTime   expiresUtc)
	{
		var collection = DbCentre.GetCollection<SocialIdentity>();
		var filter     = Builders<SocialIdentity>.Filter.Eq(si => si.Id, socialIdentityId);
		var update     = Builders<SocialIdentity>.Update
			.Set(si => si.AccessToken, accessToken)
			.Set(si => si.RefreshToken, refreshToken)
			.Set(si => si.TokenExpiresUtc, expiresUtc)
			.Set(si => si.LastUsedUtc, DateTime.UtcNow);

		await collection.UpdateOneAsync(filter, update);
	}

	/// <summary>
	/// Check if an email from a social provider is already linked to an active social identity
	/// </summary>
	public async Task<bool> IsEmailLinkedAsync(string email)
	{
		return await DbCentre.SocialIdentities
			.Where(si => si.Email == email && si.IsActive)
			.AnyAsync();
	}

	/// <summary>
	/// Get active social identities with expired tokens
	/// </summary>
	public async Task<List<SocialIdentity>> GetExpiredTokensAsync()
	{
		// The time is captured once so every record is compared against the same instant. The
		// comparison is strict, so a token expiring exactly now is not returned, and records
		// without an expiry are excluded by HasValue.
		var now = DateTime.UtcNow;
		return await DbCentre.SocialIdentities
			.Where(si => si.IsActive &&
			             si.TokenExpiresUtc.HasValue &&
			             si.TokenExpiresUtc < now)
			.ToListAsync();
	}
}
