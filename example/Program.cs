// A caller composing the data layer: one PlatformDb over the database that the setting
// MONGODB_CONNECTION_STRING points at, and the Directory repositories built on it.
using TorroZo;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Directory;

// Stops before any database work when the connection setting is missing.
var connectionString = Environment.GetEnvironmentVariable("MONGODB_CONNECTION_STRING")
    ?? throw new InvalidOperationException("Set MONGODB_CONNECTION_STRING, e.g. mongodb://127.0.0.1:27017");
// The same config goes to PlatformDb and to each repository below.
var config = new PlatformAppConfig(connectionString, "platform_example");
var db = new PlatformDb(config);

// Each country gets a newly generated id; with upsert, the replace inserts a document when none
// has that id.
foreach (var name in new[] { "Norway", "Japan", "Kenya", "Brazil" })
    await db.Countries.ReplaceAsync(new Country { Id = DbObjectId.NewId(), Name = name }, upsert: true);

// PageIndex stays at zero, so this asks for the first page of at most 10 countries.
var countries = await new CountryRepository(db, config).GetCountriesAsync(new CountryQuery { PageSize = 10 });
Console.WriteLine("Countries: " + string.Join(", ", countries.Select(c => c.Name)));

// One merchant id owns every category made here, and each lookup below is given the same id.
var merchant = DbObjectId.NewId();
var categories = new CategoryRepository<ShopCategory>(db, config);
// Leaving out parent makes a top-level category, because parent?.Id is then null.
async Task<Category<ShopCategory>> Add(string name, int sortOrder, Category<ShopCategory>? parent = null) =>
    await categories.CreateAsync(new Category<ShopCategory>
    {
        OwnerMerchantId = merchant, ParentId = parent?.Id, SortOrder = sortOrder,
        CategoryData = new ShopCategory { Name = name }
    });

// Builds Clothing > Shoes > Boots, plus Garden as a separate top-level category.
var clothing = await Add("Clothing", 1);
var shoes = await Add("Shoes", 2, clothing);
var boots = await Add("Boots", 3, shoes);
await Add("Garden", 4);

Console.WriteLine("Top level: " + string.Join(", ",
    (await categories.GetRootCategoriesAsync(merchant)).Select(c => c.CategoryData!.Name)));
// Boots lies two levels under Clothing, by way of Shoes.
Console.WriteLine("Path to Boots: " + string.Join(" > ",
    (await categories.GetCategoryWithAncestorsAsync(boots.Id, merchant)).Select(c => c.CategoryData!.Name)));
Console.WriteLine("Below Clothing: " + string.Join(", ",
    (await categories.GetDescendantsAsync(clothing.Id, merchant)).Select(c => c.CategoryData!.Name)));

/// <summary>
/// Holds the merchant-specific fields that each Category carries in CategoryData.
/// </summary>
class ShopCategory : CategoryData
{
    public string Name { get; set; } = "";
}
