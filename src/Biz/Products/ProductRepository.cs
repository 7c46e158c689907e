/*
 * Stores and reads Product documents in the "products" collection, obtained through DbCentre's
 * collection accessor. Lookup, list, update, delete and count catch any exception, log it through
 * AppConfig and return a neutral value (null, an empty list, false or 0). Create logs and then
 * rethrows. ListAsync and CountAsync both load the whole collection and apply the same search and
 * category filters, so a count matches the total that ListAsync pages through.
 */
using MongoDB.Driver;
using TorroZo.Biz.Products;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Data.Platform.Biz.Products;

public class ProductRepository : PlatformDbRepository<PlatformDb>, IProductRepository
{
    /// <summary>
    /// Both dependencies go straight to the base class, which exposes them as DbCentre and
    /// AppConfig.
    /// </summary>
    public ProductRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    public async Task<Product?> GetByIdAsync(string id)
    {
        try
        {
            // The string id becomes a DbObjectId inside the filter, and any failure on the way is
            // logged and turned into null, so a null result covers both a missing product and an
            // error.
            return await DbCentre.GetMongoDbCollection<Product>("products")
                .FindOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching product by id: {Id}", id);
            return null;
        }
    }

    public async Task<List<Product>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? categoryId = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Product>("products");
            // Every document is read before any filter runs, so the filters and the paging below
            // all work on the full set.
            var allProducts = (await collection.FindAsync(e => true)).ToList();

            // Apply filters in memory
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Search is a case-insensitive substring match on Name or, when present,
                // Description; "lamp" matches a Name of "Desk Lamp".
                var searchLower = search.ToLower();
                allProducts = allProducts.Where(e => e.Name.ToLower().Contains(searchLower) || 
                                                     (e.Description != null && e.Description.ToLower().Contains(searchLower))).ToList();
            }

            if (!string.IsNullOrWhiteSpace(categoryId))
            {
                var catId = new TorroZo.DbObjectId(categoryId);
                allProducts = allProducts.Where(e => e.CategoryId == catId).ToList();
            }

            // Apply pagination in memory
            var skip = (page - 1) * pageSize;
            // With page 3 and pageSize 20, skip is 40 and items 41 to 60 are returned; page 1 or
            // lower starts at the first item, since Skip treats a count of zero or less as nothing
            // to skip.
            return allProducts.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing products: page={Page}, search={Search}, categoryId={CategoryId}", page, search, categoryId);
            return new List<Product>();
        }
    }

    public async Task<Product> CreateAsync(Product product)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Product>("products")
                .InsertOneAsync(product);
            return product;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating product: {Name}", product.Name);
            // Unlike the other methods, a failed insert reaches the caller after logging.
            throw;
        }
    }

    public async Task<bool> UpdateAsync(Product product)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Product>("products")
                .ReplaceOneAsync(e => e.Id == product.Id, product);
            // True only means no exception was thrown; a product whose Id matches no document
            // still yields true.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating product: {Id}", product.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Product>("products")
                .DeleteOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
            // As with update, true is returned even when no document had that id.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting product: {Id}", id);
            return false;
        }
    }

    public async Task<int> CountAsync(string? search = null, string? categoryId = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Product>("products");
            var allProducts = (await collection.FindAsync(e => true)).ToList();

            // Apply filters in memory
            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                allProducts = allProducts.Where(e => e.Name.ToLower().Contains(searchLower) || 
                                                     (e.Description != null && e.Description.ToLower().Contains(searchLower))).ToList();
            }

            if (!string.IsNullOrWhiteSpace(categoryId))
            {
                var catId = new TorroZo.DbObjectId(categoryId);
                allProducts = allProducts.Where(e => e.CategoryId == catId).ToList();
            }

            // This is the filtered total before paging, so it can be divided by pageSize to get
            // the number of pages.
            return allProducts.Count;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error counting products: search={Search}, categoryId={CategoryId}", search, categoryId);
            return 0;
        }
    }
}
