/*
 * Declares asynchronous product storage: lookup by id, paged listing filtered by search text and
 * category, then create, update and delete.
 */
using TorroZo.Biz.Products;

namespace TorroZo.Data.Platform;

public interface IProductRepository
{
    Task<Product?> GetByIdAsync(string id);
    Task<List<Product>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? categoryId = null);
    Task<Product> CreateAsync(Product product);
    Task<bool> UpdateAsync(Product product);
    Task<bool> DeleteAsync(string id);
    /// <summary>
    /// Takes the same filters as ListAsync, without paging.
    /// </summary>
    Task<int> CountAsync(string? search = null, string? categoryId = null);
}
