/*
 * Storage contract for categories, offering CRUD, a paged search listing, and a CountAsync that
 * takes the same search text as the listing.
 */
using TorroZo.Biz.Categories;

namespace TorroZo.Data.Platform;

public interface ICategoryRepository
{
    Task<Category> GetByIdAsync(string id);
    Task<List<Category>> ListAsync(int page = 1, int pageSize = 20, string search = null);
    Task<Category> CreateAsync(Category category);
    Task<bool> UpdateAsync(Category category);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync(string search = null);
}
