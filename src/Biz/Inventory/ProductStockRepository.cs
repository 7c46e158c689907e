using System.Linq.Expressions;
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Inventory;

/// <summary>
/// MongoDB repository for product stock.
/// </summary>
public class ProductStockRepository : PlatformDbRepository
{
    public ProductStockRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig) 
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Gets a single product stock entry by ID.
    /// </summary>
    public async Task<ProductStock> GetByIdAsync(DbObjectId id)
    {
        return await DbCentre.ProductStock
            .Where(ps => ps.Id == id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets product stock for a specific product and variant.
    /// </summary>
    public async Task<ProductStock> GetByProductIdAsync(
        DbObjectId productId,
        DbObjectId? productVariantId,
        DbObjectId merchantId,
        DbObjectId? locationId = null)
    {
        var q = DbCentre.ProductStock
            .Where(ps => ps.ProductId == productId && ps.OwnerMerchantId == merchantId);

        // The variant filter applies only when a non-empty variant id is given. A null or empty id
        // matches any variant, and the first record found is returned.
        if (productVariantId != null && !DbObjectIdExtensions.IsNullOrEmpty(productVariantId.Value))
            q = q.Where(ps => ps.ProductVariantId == productVariantId.Value);

        // The location filter works the same way: a null or empty location matches any location.
        if (locationId != null && !DbObjectIdExtensions.IsNullOrEmpty(locationId.Value))
            q = q.Where(ps => ps.LocationId == locationId.Value);

        return await q.FirstOrDefaultAsync();
    }

    /// <summary>
    /// Queries product stock with pagination.
    /// </summary>
    public async Task<ProductStockCollection> GetProductStockLevelsAsync(
        ProductStockQuery query)
    {
        // PageIndex is zero-based. For example, index 2 with size 20 skips 40 records and takes
        // the next 20.
        var resultItems = await DbCentre.ProductStock
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

        return new ProductStockCollection
        {
            Items = resultItems,
            TotalCount = (int)await DbCentre.ProductStock.CountAsync()
        };
    }

    /// <summary>
    /// Saves (upsert) a single product stock record.
    /// If Id is null/empty, insert new; otherwise update.
    /// </summary>
    public async Task<ProductStock> SaveAsync(ProductStock productStock)
    {
        // Only new records get an id and creation time here. Existing records keep their
        // CreatedOnUtc.
        if (DbObjectIdExtensions.IsNullOrEmpty(productStock.Id))
        {
            productStock.Id = DbObjectId.NewId();
            productStock.CreatedOnUtc = DateTime.UtcNow;
        }

        productStock.UpdatedOnUtc = DateTime.UtcNow;
        productStock.Status = EntityStatus.Added;
        await DbCentre.ProductStock.ReplaceAsync(productStock, true);
        return productStock;
    }
}
