/*
 * Reads and writes Price records in the platform database's price collection, mainly looking
 * prices up by the date they are valid at. Each read method narrows a query by product or variant,
 * keeps only prices whose validity window covers the check date (current UTC time by default), and
 * orders by CreatedOnUtc so newer prices come first. The create and update methods stamp
 * timestamps before writing.
 */
using MongoDB.Driver;
using TorroZo;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Platform.Biz.Products
{
    public class PriceRepository : PlatformDbRepository
    {
        public PriceRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }
        /// <summary>
        /// Product and variant filters apply only when given, but pricePurpose is always filtered,
        /// so leaving it out matches only the enum's default value. Returns the most recently
        /// created match, or null if none.
        /// </summary>
        public async Task<Common.Platform.Biz.Products.Price?> GetCurrentPriceAsync(
            DbObjectId? productId = null,
            DbObjectId? productVariantId = null,
            Common.Platform.Biz.Products.PricePurpose pricePurpose = default,
            DateTime? validAt = null)
        {
            var checkDate = validAt ?? DateTime.UtcNow;
            IMongoQuery<Common.Platform.Biz.Products.Price> query = DbCentre.Prices;
            if (productId.HasValue)
                query = query.Where(p => p.ProductId == productId.Value);
            if (productVariantId.HasValue)
                query = query.Where(p => p.ProductVariantId == productVariantId.Value);
            query = query.Where(p => p.PricePurpose == pricePurpose);
            // Both bounds are inclusive and a null bound leaves that side open, so a price whose
            // ValidUntilUtc equals checkDate still matches.
            query = query.Where(p => (p.ValidFromUtc == null || p.ValidFromUtc <= checkDate) && (p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate));
            return await query.OrderByDescending(p => p.CreatedOnUtc).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Within each purpose the newest price comes first, so the first entry per purpose matches
        /// what GetCurrentPriceAsync picks for this product, barring equal CreatedOnUtc values.
        /// </summary>
        public async Task<List<Common.Platform.Biz.Products.Price>> GetProductPricesAsync(DbObjectId productId, DateTime? validAt = null)
        {
            var checkDate = validAt ?? DateTime.UtcNow;
            return await DbCentre.Prices
                .Where(p => p.ProductId == productId)
                .Where(p => (p.ValidFromUtc == null || p.ValidFromUtc <= checkDate) && (p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate))
                .OrderBy(p => p.PricePurpose)
                .ThenByDescending(p => p.CreatedOnUtc)
                .ToListAsync();
        }

        /// <summary>
        /// Same ordering and date window as GetProductPricesAsync, keyed on ProductVariantId
        /// instead.
        /// </summary>
        public async Task<List<Common.Platform.Biz.Products.Price>> GetVariantPricesAsync(DbObjectId variantId, DateTime? validAt = null)
        {
            var checkDate = validAt ?? DateTime.UtcNow;
            return await DbCentre.Prices
                .Where(p => p.ProductVariantId == variantId)
                .Where(p => (p.ValidFromUtc == null || p.ValidFromUtc <= checkDate) && (p.ValidUntilUtc == null || p.ValidUntilUtc >= checkDate))
                .OrderBy(p => p.PricePurpose)
                .ThenByDescending(p => p.CreatedOnUtc)
                .ToListAsync();
        }

        /// <summary>
        /// Overwrites any timestamps the caller set, then returns the same instance it inserted.
        /// </summary>
        public async Task<Common.Platform.Biz.Products.Price> CreatePriceAsync(Common.Platform.Biz.Products.Price price)
        {
            price.CreatedOnUtc = DateTime.UtcNow;
            price.UpdatedOnUtc = DateTime.UtcNow;
            await DbCentre.GetCollection<Common.Platform.Biz.Products.Price>().InsertOneAsync(price);
            return price;
        }

        public async Task<Common.Platform.Biz.Products.Price?> UpdatePriceAsync(Common.Platform.Biz.Products.Price price)
        {
            price.UpdatedOnUtc = DateTime.UtcNow;
            // Replaces the whole stored document with that Id. Returns null when nothing was
            // modified, for example when no stored price has that Id.
            var result = await DbCentre.GetCollection<Common.Platform.Biz.Products.Price>().ReplaceOneAsync(p => p.Id == price.Id, price);
            return result.ModifiedCount > 0 ? price : null;
        }
    }
}
