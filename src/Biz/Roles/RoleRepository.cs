/*
 * Reads and writes Role documents in the "roles" collection, fetching the collection from DbCentre
 * afresh on each call. Every method wraps its work in a try/catch that logs through AppConfig and
 * turns any failure into a neutral result: null for a single role, an empty list for queries,
 * false for writes. Callers therefore cannot tell a failed lookup from a role that does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroZo.Biz.Roles;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Roles;

public class RoleRepository : PlatformDbRepository<PlatformDb>, IRoleRepository
{
    public RoleRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<Role> GetByIdAsync(string id)
    {
        try
        {
            // Any exception, including one raised while building the DbObjectId from the string,
            // falls into the catch and yields null.
            return await DbCentre.GetMongoDbCollection<Role>("roles").FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching role by id: {Id}", id);
            return null;
        }
    }

    public async Task<Role> GetByNameAsync(string name)
    {
        try
        {
            return await DbCentre.GetMongoDbCollection<Role>("roles").FindOneAsync(e => e.Name == name);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching role by name: {Name}", name);
            return null;
        }
    }

    public async Task<List<Role>> GetByNamesAsync(string tenantId, IEnumerable<string> names, CancellationToken cancellationToken = default)
    {
        try
        {
            // The names are copied into a list once so the filter captures a concrete list; an
            // empty list can match no role, giving an empty result.
            var nameList = names.ToList();
            // The tenant id is matched against the role's Region field, so only roles in that
            // region are returned.
            return (await DbCentre.GetMongoDbCollection<Role>("roles")
                .FindAsync(r => nameList.Contains(r.Name) && r.Region == tenantId, cancellationToken))
                .ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching roles by names: {Names}", string.Join(",", names));
            return new List<Role>();
        }
    }

    public async Task<List<Role>> ListAsync(int page = 1, int pageSize = 20, string search = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Role>("roles");
            System.Linq.Expressions.Expression<Func<Role, bool>> filter = r => true;

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Both sides are lower-cased so that, for example, "adm" matches a role named
                // "Admin"; a role with a null Description is matched on Name alone.
                var lowerSearch = search.ToLowerInvariant();
                filter = r => r.Name.ToLowerInvariant().Contains(lowerSearch)
                           || (r.Description != null && r.Description.ToLowerInvariant().Contains(lowerSearch));
            }

            // Every matching role is loaded before paging, so the cost grows with the collection
            // size rather than with pageSize.
            var all = (await collection.FindAsync(filter)).ToList();
            // For page 3 and pageSize 20 this skips 40 roles and returns roles 41 to 60; a page
            // below 1 gives a negative skip, which Skip treats as zero.
            var skip = (page - 1) * pageSize;
            return all.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing roles: page={Page}, search={Search}", page, search);
            return new List<Role>();
        }
    }

    public async Task<Role> CreateAsync(Role role)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Role>("roles").InsertOneAsync(role);
            // The same instance passed in is returned, or null if the insert throws.
            return role;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating role: {Name}", role.Name);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(Role role)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Role>("roles").ReplaceOneAsync(e => e.Id == role.Id, role);
            // True means only that no exception was thrown, not that a role with this Id existed
            // and was replaced.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating role: {Id}", role.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Role>("roles").DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // As with updates, true is returned even when no role had this id.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting role: {Id}", id);
            return false;
        }
    }
}
