/*
 * Stores and reads merchant-scoped category trees in MongoDB, where each category keeps a ParentId
 * and an Ancestors array listing its chain from the root down to its direct parent. Every read and
 * the delete filter by owner merchant, and the list reads by merchant, root and parent are sorted
 * by SortOrder. Creating or moving a category rebuilds its Ancestors from the parent's stored
 * chain. A move then rewrites the stored chain of each category whose Ancestors held the moved id.
 * GetCategoryWithAncestorsAsync and GetDescendantsAsync both depend on those stored chains being
 * current.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Directory;

public class CategoryRepository<T>: PlatformDbRepository
    where T:CategoryData
{
    public CategoryRepository(PlatformDb dbCentre, IAppConfig appConfig): base(dbCentre, appConfig){}
    public async Task<List<Category<T>>> GetAllAsync(DbObjectId merchantId, string? purpose = null)
    {
        var query = DbCentre.GetQuery<Category<T>>()
            .Where(c => c.OwnerMerchantId == merchantId);
        
        // A null or empty purpose adds no filter, so categories of every purpose are returned.
        if(!string.IsNullOrEmpty(purpose)){
            query = query.Where(c => c.Purpose == purpose);
        }
        
        return await query
            .OrderBy(c => c.SortOrder)
            .ToListAsync();
    }

    public async Task<List<Category<T>>> GetRootCategoriesAsync(DbObjectId merchantId, string? purpose = null)
    {
        // Both a null ParentId and DbObjectId.Empty count as having no parent, so either stored
        // form is treated as a root.
        var query = DbCentre.GetQuery<Category<T>>()
            .Where(c => c.OwnerMerchantId == merchantId &&
                        (c.ParentId == null || c.ParentId == DbObjectId.Empty));

        if(!string.IsNullOrEmpty(purpose)){
            query = query.Where(c => c.Purpose == purpose);
        }

        return await query.OrderBy(c => c.SortOrder).ToListAsync();
    }

    public async Task<List<Category<T>>> GetByParentIdAsync(DbObjectId merchantId, DbObjectId? parentId,
        string? purpose = null)
    {
        IMongoQuery<Category<T>> query;
        // A missing or empty parent id falls back to the same root filter as
        // GetRootCategoriesAsync.
        if (!parentId.HasValue || parentId.Value.IsNullOrEmpty())
        {
            query = DbCentre.GetQuery<Category<T>>()
                .Where(c => c.OwnerMerchantId == merchantId &&
                            (c.ParentId == null || c.ParentId == DbObjectId.Empty));
        }
        else
        {
            query = DbCentre.GetQuery<Category<T>>()
                .Where(c => c.OwnerMerchantId == merchantId && c.ParentId == parentId);
        }

        if(!string.IsNullOrEmpty(purpose)){
            query = query.Where(c => c.Purpose == purpose);
        }

        return await query.OrderBy(c => c.SortOrder).ToListAsync();
    }

    public async Task<Category<T>?> GetByIdAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        // Returns null without querying. It also returns null when the id exists but belongs to
        // another merchant.
        if(categoryId.IsNullOrEmpty()) return null;
        
        return await DbCentre.GetQuery<Category<T>>()
            .Where(c => c.Id == categoryId && c.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    public async Task<List<Category<T>>> GetByIdsAsync(DbObjectId[] categoryIds, DbObjectId merchantId)
    {
        // A null or empty id set returns an empty list without a query. Ids that are not found, or
        // that belong to another merchant, are simply absent, and no order is applied.
        if (categoryIds == null || !categoryIds.Any())
            return new List<Category<T>>();

        return await DbCentre.GetQuery<Category<T>>()
            .Where(c => categoryIds.Contains(c.Id) && c.OwnerMerchantId == merchantId)
            .ToListAsync();
    }

    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        var category = await GetByIdAsync(categoryId, merchantId);
        if (category == null)
            return new List<Category<T>>();

        var result = new List<Category<T>> { category };

        // Get ancestors if they exist
        if (category.Ancestors != null && category.Ancestors.Any())
        {
            var ancestors = await GetByIdsAsync(category.Ancestors, merchantId);
            // The query result is unordered, so it is sorted by each id's position in the stored
            // chain. For example, C with Ancestors [A, B] yields [A, B, C].
            result.InsertRange(0, ancestors.OrderBy(a => Array.IndexOf(category.Ancestors, a.Id)));
        }

        return result;
    }

    public async Task<List<Category<T>>> GetDescendantsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        // The match is on any position in the chain, so grandchildren and deeper levels are
        // included. No sort is applied.
        return await DbCentre.GetQuery<Category<T>>()
            .Where(c => c.OwnerMerchantId == merchantId &&
                        c.Ancestors != null &&
                        c.Ancestors.Contains(categoryId))
            .ToListAsync();
    }

    public async Task<Category<T>> CreateAsync(Category<T> category)
    {
        // Any incoming Id is overwritten, so the upsert below always inserts a new document.
        category.Id = DbObjectId.NewId();
        
        // Calculate ancestors from parent
        if (category.ParentId.HasValue && !category.ParentId.Value.IsNullOrEmpty())
        {
            var parent = await GetByIdAsync(category.ParentId.Value, category.OwnerMerchantId ?? DbObjectId.Empty);
            // If the parent is not found under this merchant, Ancestors keeps whatever value the
            // caller supplied.
            if (parent != null)
            {
                var ancestors = new List<DbObjectId>();
                if (parent.Ancestors != null && parent.Ancestors.Any())
                {
                    ancestors.AddRange(parent.Ancestors);
                }
                // The chain is the parent's chain plus the parent itself. For example, a parent
                // with [R] gives this category [R, P].
                ancestors.Add(parent.Id);
                category.Ancestors = ancestors.ToArray();
            }
        }
        else
        {
            category.Ancestors = null;
        }
        
        await DbCentre.GetQuery<Category<T>>().ReplaceAsync(category, upsert: true);
        return category;
    }

    public async Task<Category<T>> UpdateAsync(Category<T> category)
    {
        // Get existing category to check if parent changed
        var existing = await GetByIdAsync(category.Id, category.OwnerMerchantId ?? DbObjectId.Empty);
        
        // Recalculate ancestors if parent changed
        if (existing != null && existing.ParentId != category.ParentId)
        {
            await RecalculateAncestorsAsync(category);
        }
        
        // The replace happens before the descendants are processed. Each child's
        // RecalculateAncestorsAsync then reads this category's new chain through GetByIdAsync.
        await DbCentre.GetQuery<Category<T>>().ReplaceAsync(category);
        
        // Update descendants if parent changed
        if (existing != null && existing.ParentId != category.ParentId)
        {
            await RecalculateDescendantsAncestorsAsync(category);
        }
        
        return category;
    }

    public async Task<bool> DeleteAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        var result = await DbCentre.GetQuery<Category<T>>()
            .Where(c => c.Id == categoryId && c.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // Only the single document is removed. Its children keep their stored ParentId and
        // Ancestors.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Builds the chain the same way CreateAsync does, but does not save it. The caller persists
    /// the category afterwards.
    /// </summary>
    private async Task RecalculateAncestorsAsync(Category<T> category)
    {
        if (category.ParentId.HasValue && !category.ParentId.Value.IsNullOrEmpty())
        {
            var parent = await GetByIdAsync(category.ParentId.Value, category.OwnerMerchantId ?? DbObjectId.Empty);
            if (parent != null)
            {
                var ancestors = new List<DbObjectId>();
                if (parent.Ancestors != null && parent.Ancestors.Any())
                {
                    ancestors.AddRange(parent.Ancestors);
                }
                ancestors.Add(parent.Id);
                category.Ancestors = ancestors.ToArray();
            }
        }
        else
        {
            category.Ancestors = null;
        }
    }

    private async Task RecalculateDescendantsAncestorsAsync(Category<T> category)
    {
        // Find all descendants
        var descendants = await GetDescendantsAsync(category.Id, category.OwnerMerchantId ?? DbObjectId.Empty);
        
        // Each descendant is saved through UpdateAsync. That call only cascades further when the
        // stored ParentId differs from the descendant's ParentId, and a descendant's ParentId is
        // unchanged here. So the descendant's own subtree is not walked again from this loop.
        // Descendants come back unordered, so they are handled shortest stored chain first: each
        // parent's chain is rewritten before its children copy it.
        foreach (var descendant in descendants.OrderBy(d => d.Ancestors!.Length))
        {
            // The chain must be rebuilt here because UpdateAsync only recalculates when ParentId
            // changes. For example, moving B under X where X has [R] gives B the chain [R, X], and
            // B's child then goes from [A, B] to [R, X, B].
            await RecalculateAncestorsAsync(descendant);
            await UpdateAsync(descendant);
        }
    }
}
