/*
 * Reads and writes User documents in the "users" collection, looking the collection up through
 * DbCentre again on every call. Each method runs its database work inside a try block. On any
 * exception it logs through AppConfig.LogError and returns a fallback instead of rethrowing: null
 * for lookups and creation, an empty list for listing, and false for update and delete. Callers
 * see failures only as these fallback values.
 */
using TorroZo.Biz.Users;
using TorroZo.Restme.MongoDb;
using System;
using System.Linq;
using System.Linq.Expressions;
using TorroZo.Common.Infrastructure;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Data;

namespace TorroZo.Data.Platform.Biz.Users
{
    public class UserRepository : PlatformDbRepository<PlatformDb>, IUserRepository
    {
        /// <summary>
        /// Both dependencies go straight to the PlatformDbRepository base, and the methods below
        /// reach them as DbCentre and AppConfig.
        /// </summary>
        public UserRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }

        public async Task<User?> GetByIdAsync(string id)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                // The string id is wrapped in a DbObjectId so it compares against the stored
                // identifier type. A null result covers both "no match" and a caught error.
                return await col.FindOneAsync(e => e.Id == new DbObjectId(id));
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching user by id: {Id}", id);
                return null;
            }
        }

        public async Task<User?> GetByUsernameAsync(string username)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                return await col.FindOneAsync(e => e.Username == username);
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching user by username: {Username}", username);
                return null;
            }
        }

        public async Task<User?> GetByEmailAsync(string email)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                return await col.FindOneAsync(e => e.Email == email);
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching user by email: {Email}", email);
                return null;
            }
        }

        /// <summary>
        /// Every user is loaded first, then filtered, then paged, so page boundaries fall on the
        /// filtered set rather than on the whole collection.
        /// </summary>
        public async Task<List<User>> ListAsync(int page = 1, int pageSize = 20, string? search = null)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                
                // Fetch all users
                var allUsers = (await col.FindAsync(e => true)).ToList();
                
                // Filter in-memory
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Both sides are lowercased, which makes this a case-insensitive substring
                    // match on Username or Email, so "ann" matches "JoAnne".
                    var searchLower = search.ToLower();
                    allUsers = allUsers
                        .Where(e => e.Username.ToLower().Contains(searchLower) || 
                                    e.Email.ToLower().Contains(searchLower))
                        .ToList();
                }
                
                // Apply pagination in-memory
                int skip = (page - 1) * pageSize;
                // With page 3 and pageSize 20, skip is 40 and the result holds items 41 to 60. A
                // page beyond the end yields an empty list.
                return allUsers.Skip(skip).Take(pageSize).ToList();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error listing users: page={Page}, search={Search}", page, search);
                return new List<User>();
            }
        }

        public async Task<User> CreateAsync(User user)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                await col.InsertOneAsync(user);
                return user;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error creating user: {Username}", user.Username);
                // The signature promises a User, but on failure this returns null, so callers must
                // check the result.
                return null!;
            }
        }

        public async Task<bool> UpdateAsync(User user)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                // Replaces the whole stored document whose Id equals user.Id. A true result means
                // only that no exception was thrown, not that a document matched.
                await col.ReplaceOneAsync(e => e.Id == user.Id, user);
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error updating user: {Id}", user.Id);
                return false;
            }
        }

        public async Task<bool> DeleteAsync(string id)
        {
            try
            {
                var col = DbCentre.GetMongoDbCollection<User>("users");
                await col.DeleteOneAsync(e => e.Id == new DbObjectId(id));
                // As in UpdateAsync, true reports only that DeleteOneAsync completed without
                // throwing.
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error deleting user: {Id}", id);
                return false;
            }
        }
    }
}
