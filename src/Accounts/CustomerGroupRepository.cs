using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Accounts;

public class CustomerGroupRepository : PlatformDbRepository
{
    public CustomerGroupRepository(
        PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }
    
    /// <summary>
    /// Create a new customer group
    /// </summary>
    public async Task<Tag<CustomerGroupData>> CreateAsync(Tag<CustomerGroupData> group)
    {
        // Only a group without an id is given a new id and marked active. A group that already has
        // an id keeps its status.
        if (group.Id.IsNullOrEmpty())
        {
            group.Id = DbObjectId.NewId();
            group.Status = EntityStatus.Active;
        }
        
        return await SaveAsync(group);
    }

    /// <summary>
    /// Get customer group by ID
    /// </summary>
    public async Task<Tag<CustomerGroupData>> GetByIdAsync(DbObjectId groupId, DbObjectId merchantId)
    {
        return await DbCentre.CustomerGroups.Where(g => g.Id == groupId && 
            g.OwnerMerchantId == merchantId).FetchAsync();
    }

    /// <summary>
    /// Save customer group (upsert)
    /// </summary>
    public async Task<Tag<CustomerGroupData>> SaveAsync(Tag<CustomerGroupData> group)
    {
        if (group.Id == DbObjectId.Empty)
        {
            group.Id = DbObjectId.NewId();
        }
        
        // The true flag makes this an upsert, so the same call both inserts new groups and
        // replaces existing ones.
        await DbCentre.CustomerGroups.ReplaceAsync(group, true);
        return group;
    }

    /// <summary>
    /// Delete customer group
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId groupId, DbObjectId merchantId)
    {
        var result = await DbCentre.CustomerGroups
            .Where(g => g.Id == groupId && g.OwnerMerchantId == merchantId)
            .DeleteAsync();
        
        // Returns false when no group has this id under this merchant, including when it belongs
        // to another merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Search customer groups with filters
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
        var query = DbCentre.CustomerGroups.Where(g => g.OwnerMerchantId == merchantId);
        
        // Empty or null search text adds no filter, so every group of the merchant matches. A
        // description is matched only when it is present, so groups with no description can still
        // match by name.
        if (!string.IsNullOrEmpty(searchTerm))
        {
            query = query.Where(g => 
                g.Name.Contains(searchTerm) || 
                (g.Description != null && g.Description.Contains(searchTerm)));
        }

        // Active means Status Active; false asks for the groups of every other status.
        if (isActive.HasValue)
        {
            query = isActive.Value
                ? query.Where(g => g.Status == EntityStatus.Active)
                : query.Where(g => g.Status != EntityStatus.Active);
        }
        
        // Apply sorting
        query = sortBy switch
        {
            "Name" => ascending ? query.OrderBy(g => g.Name) : query.OrderByDescending(g => g.Name),
            "Description" => ascending ? query.OrderBy(g => g.Description) : query.OrderByDescending(g => g.Description),
            _ => query.OrderBy(g => g.Name)
        };
        
        // Sorting is applied before Skip and Take so that pages come out in a stable order. For
        // example, skip 40 with limit 20 returns the third page.
        return await query.Skip(skip).Take(limit).ToListAsync() ?? [];
    }

    /// <summary>
    /// Count customer groups with filters
    /// </summary>
    public async Task<long> CountAsync(
        DbObjectId merchantId, 
        string searchTerm = null, 
        bool? isActive = null)
    {
        var query = DbCentre.CustomerGroups.Where(g => g.OwnerMerchantId == merchantId);
        
        // The same text and active filters as in SearchAsync, so the count matches the number of
        // search results across all pages.
        if (!string.IsNullOrEmpty(searchTerm))
        {
            query = query.Where(g => 
                g.Name.Contains(searchTerm) || 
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
    /// Get customer groups for a merchant
    /// </summary>
    public async Task<List<Tag<CustomerGroupData>>> GetByMerchantAsync(DbObjectId merchantId)
    {
        return await DbCentre.CustomerGroups
            .Where(g => g.OwnerMerchantId == merchantId)
            .ToListAsync() ?? [];
    }

    /// <summary>
    /// Get a customer group by name
    /// </summary>
    public async Task<Tag<CustomerGroupData>> GetByNameAsync(string name, DbObjectId merchantId)
    {
        return await DbCentre.CustomerGroups
            .Where(g => g.Name == name && g.OwnerMerchantId == merchantId)
            .FetchAsync();
    }
}
