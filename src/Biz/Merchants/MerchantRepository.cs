using TorroZo.Common.Infrastructure;
using TorroZo.Biz.Merchants;
using TorroZo.Restme.MongoDb;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.Biz.Merchants;

/// <summary>
/// Repository for Merchant entity operations using MongoDbCentre
/// </summary>
public class MerchantRepository : PlatformDbRepository<PlatformDb>, IMerchantRepository
{
    public MerchantRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get merchant by MongoDB ID
    /// </summary>
    public async System.Threading.Tasks.Task<Merchant> GetByIdAsync(string id)
    {
        try
        {
            // The id is converted inside the filter, so an id string that DbObjectId rejects lands
            // in the catch and returns null, the same as a missing merchant.
            return await DbCentre.GetMongoDbCollection<Merchant>("merchants").FindOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching merchant by id: {Id}", id);
            return null;
        }
    }

    /// <summary>
    /// Get merchant by email
    /// </summary>
    public async System.Threading.Tasks.Task<Merchant> GetByEmailAsync(string email)
    {
        try
        {
            return await DbCentre.GetMongoDbCollection<Merchant>("merchants").FindOneAsync(e => e.Email == email);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching merchant by email: {Email}", email);
            return null;
        }
    }

    /// <summary>
    /// List merchants with pagination and optional filtering
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="search">Optional search term for merchant name</param>
    /// <param name="status">Optional status filter</param>
    public async System.Threading.Tasks.Task<List<Merchant>> ListAsync(int page = 1, int pageSize = 20, string search = null, TorroZo.MerchantStatus? status = null)
    {
        try
        {
            // Every merchant is loaded into memory before filtering and paging, so search, status
            // and page apply to the full collection on each call.
            var merchants = (await DbCentre.GetMongoDbCollection<Merchant>("merchants").FindAsync(e => true)).ToList();

            // Filter by search term if provided
            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                // Case-insensitive substring match on Name; a merchant whose Name is null does not
                // match.
                merchants = merchants.Where(e => e.Name != null && e.Name.ToLower().Contains(searchLower)).ToList();
            }

            // Filter by status if provided
            if (status.HasValue)
            {
                merchants = merchants.Where(e => e.Status == status.Value).ToList();
            }

            // Pages are 1-based: page 3 with pageSize 20 skips 40 and returns items 41 to 60. A
            // page past the end yields an empty list.
            var skip = (page - 1) * pageSize;
            return merchants.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing merchants: page={Page}, search={Search}, status={Status}", page, search, status);
            // Callers cannot tell a failed query from a page with no matches, since both return an
            // empty list.
            return new List<Merchant>();
        }
    }

    /// <summary>
    /// Create new merchant
    /// </summary>
    public async System.Threading.Tasks.Task<Merchant> CreateAsync(Merchant merchant)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Merchant>("merchants").InsertOneAsync(merchant);
            return merchant;
        }
        catch (Exception ex)
        {
            // A null merchant throws again here, outside the try, instead of returning null.
            AppConfig.LogError(ex, "Error creating merchant: {Name}", merchant.Name);
            return null;
        }
    }

    /// <summary>
    /// Update merchant
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UpdateAsync(Merchant merchant)
    {
        try
        {
            // Replaces the whole stored document; true only when a document matched the Id.
            return await DbCentre.GetMongoDbCollection<Merchant>("merchants").ReplaceOneAsync(e => e.Id == merchant.Id, merchant);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating merchant: {Id}", merchant.Id);
            return false;
        }
    }

    /// <summary>
    /// Delete merchant by ID
    /// </summary>
    public async System.Threading.Tasks.Task<bool> DeleteAsync(string id)
    {
        try
        {
            // True only means no exception was thrown; an id that matches nothing still returns
            // true.
            await DbCentre.GetMongoDbCollection<Merchant>("merchants").DeleteOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting merchant: {Id}", id);
            return false;
        }
    }
}
