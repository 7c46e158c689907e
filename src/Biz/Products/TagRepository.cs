/*
 * Lists active product tags ordered by name, optionally narrowed to one product's tags and to
 * names containing a keyword; each filter is added to the same query, so all given filters must
 * hold.
 */
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Data.Platform.Helpers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Infrastructure;
using TorroZo.Data;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Data.Platform.Storage;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Products;

public class TagRepository(PlatformDb dbCentre, IAppConfig appConfig) : PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<TagCollection<ProductTagData>> GetProductTagsAsync(ProductTagQuery productTagQuery)
    {
        var query = DbCentre.ProductTags.Where(t => t.Status == DbRecordStatus.Active);
        if (productTagQuery.ProductId.IsNotNullOrEmpty())
        {
            // Tags lacking TagData are dropped here instead of failing on a null owner.
            query = query.Where(t => t.TagData != null && t.TagData.OwnerEntityId == productTagQuery.ProductId);
        }
        if(productTagQuery.NameKeywords.IsNotNullOrEmpty())
        {
            query = query.Where(t => t.Name.Contains(productTagQuery.NameKeywords));
        }
        var tagCollection = new TagCollection<ProductTagData>();
        // The query only runs here; with no matches the collection stays empty.
        tagCollection.AddRange(
            await query.OrderBy(t => t.Name).ToListAsync());
        return tagCollection;
    }
}
