/*
 * Reads and writes tenant records in the "tenants" collection of the platform MongoDB database
 * through the DbCentre and AppConfig members the constructor hands to the base repository. Each
 * method wraps its one database call in a try/catch that logs the exception through AppConfig and
 * returns a fallback value (null, an empty list or false) instead of throwing. Callers therefore
 * see failures only as these fallback results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorroZo.Biz.Tenant;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Tenant;

public class TenantRepository
    : PlatformDbRepository<PlatformDb>, ITenantRepository
{
    public TenantRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    /// <summary>
    /// A null result can come from a logged exception, so callers can't tell a failure apart from a
    /// missing record by the return value alone.
    /// </summary>
    public async Task<TorroZo.Biz.Tenant.Tenant> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre
                          .GetMongoDbCollection<TorroZo.Biz.Tenant.Tenant>("tenants")
                          .FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error fetching tenant by id: {Id}", id);
            return null;
        }
    }

    public async Task<List<TorroZo.Biz.Tenant.Tenant>> ListAsync(int page = 1, int pageSize = 20, string search = null)
    {
        try
        {
            // Loads every tenant into memory, then filters and pages with LINQ, so the cost grows
            // with the whole collection whatever page is asked for.
            var tenants = (await DbCentre
                                .GetMongoDbCollection<TorroZo.Biz.Tenant.Tenant>("tenants")
                                .FindAsync(e => true))
                         .ToList();

            // Search is a case-insensitive substring match on Name or, when set, Domain; a null,
            // empty or whitespace search returns all tenants.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                tenants = tenants.Where(e => e.Name.ToLower().Contains(searchLower) ||
                                             (e.Domain != null && e.Domain.ToLower().Contains(searchLower)))
                                 .ToList();
            }

            // Page numbers start at 1: page 3 with pageSize 20 gives skip 40 and returns items 41
            // to 60.
            var skip = (page - 1) * pageSize;
            return tenants.Skip(skip)
                          .Take(pageSize)
                          .ToList();
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception,
                               "Error listing tenants: page={Page}, search={Search}",
                               page,
                               search);
            return new List<TorroZo.Biz.Tenant.Tenant>();
        }
    }

    public async Task<TorroZo.Biz.Tenant.Tenant> CreateAsync(TorroZo.Biz.Tenant.Tenant tenant)
    {
        try
        {
            await DbCentre
                 .GetMongoDbCollection<TorroZo.Biz.Tenant.Tenant>("tenants")
                 .InsertOneAsync(tenant);

            // Returns the same instance that was passed in, not a copy read back from the
            // database.
            return tenant;
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error creating tenant: {Name}", tenant.Name);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(TorroZo.Biz.Tenant.Tenant tenant)
    {
        try
        {
            // True only when a stored tenant matched the Id.
            return await DbCentre
                 .GetMongoDbCollection<TorroZo.Biz.Tenant.Tenant>("tenants")
                 .ReplaceOneAsync(e => e.Id == tenant.Id, tenant);
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error updating tenant: {Id}", tenant.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            // Returns true once the delete call completes, without checking how many records it
            // removed.
            await DbCentre
                 .GetMongoDbCollection<TorroZo.Biz.Tenant.Tenant>("tenants")
                 .DeleteOneAsync(e => e.Id == new DbObjectId(id));

            return true;
        }
        catch (Exception exception)
        {
            AppConfig.LogError(exception, "Error deleting tenant: {Id}", id);
            return false;
        }
    }
}
