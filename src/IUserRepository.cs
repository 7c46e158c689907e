/*
 * Declares asynchronous user storage with lookup by id, username or email, paged listing with
 * optional search, create, update and delete.
 */
using TorroZo.Biz.Users;

namespace TorroZo.Data.Platform;

public interface IUserRepository
{
    Task<User?> GetByIdAsync(string id);
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByEmailAsync(string email);
    Task<List<User>> ListAsync(int page = 1, int pageSize = 20, string? search = null);
    Task<User> CreateAsync(User user);
    Task<bool> UpdateAsync(User user);
    Task<bool> DeleteAsync(string id);
}
