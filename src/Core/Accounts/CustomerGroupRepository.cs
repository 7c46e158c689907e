using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Core.Accounts;

/// <summary>
/// Repository for managing customer groups.
/// Provides CRUD operations and queries for customer groups.
/// </summary>
public class CustomerGroupRepository : PlatformDbRepository
{
	public CustomerGroupRepository(PlatformAppConfig appConfig) : base(appConfig)
	{
	}

	/// <summary>
	/// Creates a new customer group.
	/// </summary>
	public async Task<Tag<CustomerGroupData>> CreateAsync(Tag<CustomerGroupData> group)
	{
		// A new Id is always assigned, so passing an already stored group stores a copy rather
		// than updating it.
		group.Id = DbObjectId.NewId();
		return await SaveAsync(group);
	}

	/// <summary>
	/// Gets a customer group by ID.
	/// </summary>
	public async Task<Tag<CustomerGroupData>> GetByIdAsync(DbObjectId groupId, DbObjectId merchantId)
	{
		// Both the Id and the owner must match, so an Id belonging to another merchant finds
		// nothing.
		return await DbCentre.CustomerGroups
			.Where(g => g.Id == groupId && g.OwnerMerchantId == merchantId)
			.FetchAsync();
	}

	/// <summary>
	/// Saves (upsert) a customer group.
	/// </summary>
	public async Task<Tag<CustomerGroupData>> SaveAsync(Tag<CustomerGroupData> group)
	{
		var col = DbCentre.GetCollection<Tag<CustomerGroupData>>();
		// An empty Id gets a fresh one, so the upsert inserts a new document instead of matching
		// on the empty value.
		if (group.Id == DbObjectId.Empty)
		{
			group.Id = DbObjectId.NewId();
		}
		// The upsert matches on Id alone, so an existing document with this Id is replaced whole
		// and a missing one is inserted.
		var filter = Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.Id, group.Id);
		var options = new ReplaceOptions { IsUpsert = true };
		await col.ReplaceOneAsync(filter, group, options);
		return group;
	}

	/// <summary>
	/// Deletes a customer group by ID.
	/// </summary>
	public async Task<bool> DeleteAsync(DbObjectId groupId, DbObjectId merchantId)
	{
		var col = DbCentre.GetCollection<Tag<CustomerGroupData>>();
		var filter = Builders<Tag<CustomerGroupData>>.Filter.And(
			Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.Id, groupId),
			Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.OwnerMerchantId, merchantId)
		);
		var deleteResult = await col.DeleteOneAsync(filter);
		// Returns false when nothing matched, including a group owned by a different merchant.
		return deleteResult.DeletedCount > 0;
	}

	/// <summary>
	/// Searches for customer groups based on various criteria.
	/// </summary>
	public async Task<List<Tag<CustomerGroupData>>> SearchAsync(
		DbObjectId merchantId,
		string searchTerm = null,
		bool? isActive = null,
		string sortBy = "Name",
		bool ascending = true,
		int skip = 0,
		int limit = 20)
	{
		var query = DbCentre.CustomerGroups
			.Where(g => g.OwnerMerchantId == merchantId);

		// A null or empty term applies no text filter.
		if (!string.IsNullOrEmpty(searchTerm))
		{
			query = query.Where(g => g.Name.Contains(searchTerm) ||
									 (g.Description != null && g.Description.Contains(searchTerm)));
		}

		// Active means Status Active; false asks for the groups of every other status.
		if (isActive.HasValue)
		{
			query = isActive.Value
				? query.Where(g => g.Status == EntityStatus.Active)
				: query.Where(g => g.Status != EntityStatus.Active);
		}

		// Apply sorting manually
		switch (sortBy)
		{
			case "Name":
				query = ascending
					? query.OrderBy(g => g.Name)
					: query.OrderByDescending(g => g.Name);
				break;
			case "Description":
				query = ascending
					? query.OrderBy(g => g.Description)
					: query.OrderByDescending(g => g.Description);
				break;
			default:
				// An unrecognised sortBy falls back to Name ascending, whatever ascending says.
				query = query.OrderBy(g => g.Name);
				break;
		}

		// Skip is applied before Take: skip 20 with limit 20 returns items 21 to 40 of the sorted
		// list.
		var result = await query.Skip(skip).Take(limit).ToListAsync();
		return result ?? new List<Tag<CustomerGroupData>>();
	}

	/// <summary>
	/// Counts customer groups matching the search criteria.
	/// </summary>
	public async Task<long> CountAsync(
		DbObjectId merchantId,
		string searchTerm = null,
		bool? isActive = null)
	{
		var query = DbCentre.CustomerGroups
			.Where(g => g.OwnerMerchantId == merchantId);

		// These filters repeat the ones in SearchAsync so the count equals the total that its pages
		// cover; change both together.
		if (!string.IsNullOrEmpty(searchTerm))
		{
			query = query.Where(g => g.Name.Contains(searchTerm) ||
									 (g.Description != null && g.Description.Contains(searchTerm)));
		}

		if (isActive.HasValue)
		{
			query = isActive.Value
				? query.Where(g => g.Status == EntityStatus.Active)
				: query.Where(g => g.Status != EntityStatus.Active);
		}

		return await query.CountAsync();
	}

	/// <summary>
	/// Gets all customer groups for a specific merchant.
	/// </summary>
	public async Task<List<Tag<CustomerGroupData>>> GetByMerchantAsync(DbObjectId merchantId)
	{
		var result = await DbCentre.CustomerGroups
			.Where(g => g.OwnerMerchantId == merchantId)
			.ToListAsync();
		return result ?? new List<Tag<CustomerGroupData>>();
	}

	/// <summary>
	/// Gets a customer group by name.
	/// </summary>
	public async Task<Tag<CustomerGroupData>> GetByNameAsync(string name, DbObjectId merchantId)
	{
		// Name must equal the stored value exactly.
		return await DbCentre.CustomerGroups
			.Where(g => g.Name == name && g.OwnerMerchantId == merchantId)
			.FetchAsync();
	}
}
