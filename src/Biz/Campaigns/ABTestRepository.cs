/*
 * Stores and loads A/B test records through the platform database, with every read and delete
 * filtered by owning merchant. Create and update both stamp UpdatedOnUtc and pass the whole entity
 * to ReplaceAsync.
 */
using System.Runtime.CompilerServices;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Campaigns;

public class ABTestRepository : PlatformDbRepository
{
	public ABTestRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig) { }

	//Create Operation
	public async Task<ABTest> CreateAsync(ABTest abTest, DbObjectId userId)
	{
		// An empty Id marks a new record: it gets a fresh Id and creation time, while a record
		// with an Id keeps its CreatedOnUtc.
		if (abTest.Id == DbObjectId.Empty)
		{
			abTest.Id           = DbObjectId.NewId();
			abTest.CreatedOnUtc = DateTime.UtcNow;
		}

		abTest.UpdatedOnUtc = DateTime.UtcNow;
		// Create always sets the status to Active, whatever the caller passed.
		abTest.Status       = EntityStatus.Active;
		await DbCentre.ABTests.ReplaceAsync(abTest, true);
		return abTest;
	}

	//Read Operation
	public async Task<ABTest?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
	{
		// Matching on OwnerMerchantId too keeps one merchant from reading another's test by Id.
		return await DbCentre.ABTests.Where(a => a.Id == id && a.OwnerMerchantId == merchantId).FetchAsync();
	}

	public async Task<ABTest?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId)
	{
		return await DbCentre.ABTests.Where(a => a.CampaignId == campaignId && a.OwnerMerchantId == merchantId).FetchAsync();
	}


	//Update Operation
	public async Task<ABTest> UpdateAsync(ABTest abTest)
	{
		abTest.UpdatedOnUtc = DateTime.UtcNow;
		await DbCentre.ABTests.ReplaceAsync(abTest, true);
		return abTest;
	}


	//Delete Operation
	public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
	{
		var result = await DbCentre.ABTests.Where(a => a.Id == id && a.OwnerMerchantId == merchantId).DeleteAsync();
		// False when no document matched both the Id and the merchant.
		return result.DeletedCount > 0;
	}
}
