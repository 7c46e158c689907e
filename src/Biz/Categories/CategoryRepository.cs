/*
 * Provides create, read, update, delete, list and count operations for categories stored in the
 * "categories" MongoDB collection of the platform database. Each method fetches the collection
 * from DbCentre on every call, catches any exception, logs it through AppConfig and returns a
 * fallback value (null, an empty list, false or zero) instead of throwing. ListAsync and
 * CountAsync apply the same name filter, so a count matches the results being paged.
 */
using MongoDB.Driver;
using TorroZo.Biz.Categories;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Categories;

public class CategoryRepository : PlatformDbRepository<PlatformDb>, ICategoryRepository
{
    public CategoryRepository(PlatformDb dbCentre, IAppConfig appConfig) 
        : base(dbCentre, appConfig) { }

    public async Task<Category> GetByIdAsync(string id)
    {
        try
        {
            var collection=DbCentre.GetMongoDbCollection<Category>("categories");
            // The string id is wrapped in DbObjectId to compare against Category.Id; any exception
            // from this falls to the catch and yields null.
            return await collection.FindOneAsync(e=>e.Id==new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching category by id: {Id}", id);
            return null;
        }
    }
    
    public async Task<List<Category>> ListAsync(int page = 1, int pageSize = 20, string search = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Category>("categories");
            // Loads every category into memory, so the search and paging below run on the full
            // list rather than in the database.
            var categories = (await collection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Lowercasing both sides makes the match case-insensitive, so "SH" matches
                // "Fashion".
                var searchLower = search.ToLower();
                categories = categories
                    .Where(e => e.Name.ToLower().Contains(searchLower))
                    .ToList();
            }

            // Pages are 1-based: page 3 with pageSize 20 skips 60 and returns items 61 to 80, or
            // fewer when the list runs out.
            var skip = (page - 1) * pageSize;
            return categories
                .Skip(skip)
                .Take(pageSize)
                .ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing categories: page={Page}, search={Search}", page, search);
            return [];
        }
    }
    
    public async Task<Category> CreateAsync(Category category)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Category>("categories");
            await collection.InsertOneAsync(category);
            // Returns the same instance that was passed in, once the insert has finished.
            return category;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating category: {Name}", category.Name);
            return null;
        }
    }
    
    public async Task<bool> UpdateAsync(Category category)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Category>("categories");
            await collection.ReplaceOneAsync(e => e.Id == category.Id, category);
            // True only means the call finished without an exception, whether or not a document
            // with that Id existed.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating category: {Id}", category.Id);
            return false;
        }
    }
    
    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Category>("categories");
            await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // As with updates, true is returned even when no document matched the id.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting category: {Id}", id);
            return false;
        }
    }
    
    public async Task<int> CountAsync(string search = null)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection<Category>("categories");
            // Repeats ListAsync's in-memory filter so the total agrees with the pages it returns.
            var categories = (await collection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.ToLower();
                categories = categories
                    .Where(e => e.Name.ToLower().Contains(searchLower))
                    .ToList();
            }

            return categories.Count;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error counting categories: search={Search}", search);
            return 0;
        }
    }
}
