namespace TorroZo.Common.Platform.Directory;

/// <summary>
/// A node of a merchant's category tree. Ancestors holds the ids from the root down to the parent,
/// so a whole subtree is found by one id; CategoryData carries what the kind of category adds.
/// </summary>
public class Category<T> where T : CategoryData
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Purpose { get; set; }

    public int SortOrder { get; set; }

    public DbObjectId? ParentId { get; set; }

    public DbObjectId[]? Ancestors { get; set; }

    public T? CategoryData { get; set; }
}

/// <summary>The base of the data that a kind of category carries.</summary>
// "categories" holds the product categories (TorroZo.Biz.Categories.Category).
[TorroZo.Restme.MongoDb.DbCollection("category_trees")]
public class CategoryData
{
}

/// <summary>
/// Which categories to list: a merchant's, of one purpose, under one parent (each only when set),
/// in SortOrder, a page at a time when PageSize is set.
/// </summary>
public class CategoryQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Purpose { get; set; }

    public DbObjectId? ParentId { get; set; }
}

/// <summary>A list of categories of one kind.</summary>
public class CategoryCollection<T> : EntityCollection<Category<T>> where T : CategoryData
{
    /// <summary>Makes the collection hold these categories, in their order.</summary>
    public void SetCategoryItems(IEnumerable<Category<T>> categories)
    {
        Clear();
        AddRange(categories);
    }
}
