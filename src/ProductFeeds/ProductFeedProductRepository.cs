/*
 * Stores and queries product-in-feed records in a MongoDB collection reached through the inherited
 * DbCentre. Writes stamp the id and timestamps on the object, then replace the whole document.
 * Reads filter by id, merchant, feed, status or platform product id, and most list reads put the
 * most recently updated first. Status changes go through UpdateStatusAsync, which reads, edits and
 * replaces a record, so BulkUpdateStatusAsync costs one read and one write per id. The
 * sync-history method builds its records in memory from random values and does not read any stored
 * history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.ProductFeeds
{
    /// <summary>
    /// Repository for ProductFeedProduct entities using MongoDb
    /// Handles product operations within feeds
    /// </summary>
    public class ProductFeedProductRepository: PlatformDbRepository, IProductFeedProductRepository
    {
        /// <summary>
        /// Holds no state of its own; both arguments go to the base repository, whose DbCentre
        /// every method below uses.
        /// </summary>
        public ProductFeedProductRepository(
            PlatformDb dbCentre,
            IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }

        /// <summary>
        /// Create a new product feed product
        /// </summary>
        public async Task<ProductFeedProduct> CreateAsync(ProductFeedProduct product)
        {
            // Any Id already on the object is overwritten, so passing the same object twice
            // inserts a second document instead of updating the first.
            product.Id = DbObjectId.NewId();
            product.CreatedOnUtc = DateTime.UtcNow;
            product.UpdatedOnUtc = DateTime.UtcNow;
            // With upsert set, the replace inserts when no document has this freshly made id,
            // which is the expected case here.
            await DbCentre.ProductFeedProducts.ReplaceAsync(product, upsert: true);
            return product;
        }

        /// <summary>
        /// Update existing product feed product
        /// </summary>
        public async Task<ProductFeedProduct> UpdateAsync(ProductFeedProduct product)
        {
            // Only UpdatedOnUtc is refreshed; whatever CreatedOnUtc the object carries is written
            // back as it is.
            product.UpdatedOnUtc = DateTime.UtcNow;
            // Without upsert, an id that matches no document writes nothing, yet the product is
            // still returned unchanged to the caller.
            await DbCentre.ProductFeedProducts.ReplaceAsync(product, upsert: false);
            return product;
        }

        /// <summary>
        /// Delete product by ID
        /// </summary>
        public async Task<bool> DeleteAsync(DbObjectId productId)
        {
            var result = await DbCentre.ProductFeedProducts
                .Where(p => p.Id == productId)
                .DeleteAsync();
            // An id that is not present gives false.
            return result.DeletedCount > 0;
        }

        /// <summary>
        /// Get product by ID
        /// </summary>
        public async Task<ProductFeedProduct> GetByIdAsync(DbObjectId productId)
        {
            // Gives null when no document matches.
            return await DbCentre.ProductFeedProducts
                .Where(p => p.Id == productId)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get all products for merchant
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetByMerchantAsync(DbObjectId merchantId)
        {
            // The fallback means callers get an empty list, never null, when nothing matches.
            return await DbCentre.ProductFeedProducts
                .Where(p => p.OwnerMerchantId == merchantId)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get all products for a channel
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetByChannelAsync(DbObjectId channelId)
        {
            // The channelId parameter is matched against ProductFeedId here and in every method
            // below that takes a channelId.
            return await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get products by status
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetByStatusAsync(ProductFeedProductStatus status)
        {
            return await DbCentre.ProductFeedProducts
                .Where(p => p.Status == status)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get product by external ID (platform product ID)
        /// </summary>
        public async Task<ProductFeedProduct> GetByExternalIdAsync(string platformProductId)
        {
            // No ordering is applied, so if several products share a platform id, whichever the
            // store returns first is used.
            return await DbCentre.ProductFeedProducts
                .Where(p => p.PlatformProductId == platformProductId)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get all pending products for publishing
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetPendingPublishAsync(DbObjectId? channelId = null)
        {
            // Created is the status treated as pending publication.
            var query = DbCentre.ProductFeedProducts
                .Where(p => p.Status == ProductFeedProductStatus.Created);

            if (channelId.HasValue)
            {
                query = query.Where(p => p.ProductFeedId == channelId.Value);
            }

            // Oldest created first, so a caller working down the list handles products in the
            // order they were added.
            return await query
                .OrderBy(p => p.CreatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Search products by text (name, SKU, etc)
        /// </summary>
        public async Task<List<ProductFeedProduct>> SearchAsync(string searchText, DbObjectId? merchantId = null, DbObjectId? channelId = null)
        {
            var query = DbCentre.ProductFeedProducts;

            // Apply search filter if provided
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // A product matches when its name or SKU contains the text; null fields are
                // skipped, not matched. Blank or whitespace-only text applies no text filter, and
                // with no merchant or channel either, every product is returned.
                query = query.Where(p =>
                    (p.ProductName != null && p.ProductName.Contains(searchText)) ||
                    (p.ProductSku != null && p.ProductSku.Contains(searchText))
                );
            }

            // Apply merchant filter
            if (merchantId.HasValue)
            {
                // Each optional filter narrows the earlier ones, so all given conditions must hold
                // together.
                query = query.Where(p => p.OwnerMerchantId == merchantId.Value);
            }

            // Apply channel filter
            if (channelId.HasValue)
            {
                query = query.Where(p => p.ProductFeedId == channelId.Value);
            }

            return await query
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get product count for a channel
        /// </summary>
        public async Task<int> GetProductCountAsync(DbObjectId channelId)
        {
            // The count from the store is narrowed to int on return.
            var count = await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId)
                .CountAsync();
            return (int)count;
        }

        /// <summary>
        /// Get active product count
        /// </summary>
        public async Task<int> GetActiveProductCountAsync(DbObjectId channelId)
        {
            var count = await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId && p.Status == ProductFeedProductStatus.Active)
                .CountAsync();
            return (int)count;
        }

        /// <summary>
        /// Delete products by channel
        /// </summary>
        public async Task<int> DeleteByChannelAsync(DbObjectId channelId)
        {
            var result = await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId)
                .DeleteAsync();
            // Gives the number of documents removed, zero when the feed has none.
            return (int)result.DeletedCount;
        }

        /// <summary>
        /// Delete products by merchant
        /// </summary>
        public async Task<int> DeleteByMerchantAsync(DbObjectId merchantId)
        {
            var result = await DbCentre.ProductFeedProducts
                .Where(p => p.OwnerMerchantId == merchantId)
                .DeleteAsync();
            return (int)result.DeletedCount;
        }

        /// <summary>
        /// Update product status
        /// </summary>
        public async Task<bool> UpdateStatusAsync(DbObjectId productId, ProductFeedProductStatus status)
        {
            // A missing product returns false before anything is written.
            var product = await GetByIdAsync(productId);
            if (product == null) return false;

            // The whole document is replaced, so any other field changed elsewhere between this
            // read and the write is set back to the values read here.
            product.Status = status;
            // Stamped even when the new status equals the old one.
            product.LastStatusChangeUtc = DateTime.UtcNow;
            // UpdateAsync also refreshes UpdatedOnUtc, so a status change moves the product to the
            // front of the lists ordered by update time.
            await UpdateAsync(product);
            return true;
        }

        /// <summary>
        /// Get all active products for a channel
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetActiveProductsByChannelAsync(DbObjectId channelId)
        {
            return await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId && p.Status == ProductFeedProductStatus.Active)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get product by channel and product ID
        /// </summary>
        public async Task<ProductFeedProduct> GetByChannelAndProductAsync(DbObjectId channelId, DbObjectId productId)
        {
            return await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId && p.ProductId == productId)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get products with errors
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetProductsWithErrorsAsync(DbObjectId channelId)
        {
            return await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId && p.ErrorCount > 0)
                .OrderByDescending(p => p.LastErrorUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get recently updated products
        /// </summary>
        public async Task<List<ProductFeedProduct>> GetRecentlyUpdatedAsync(DbObjectId channelId, DateTime since)
        {
            return await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId && p.UpdatedOnUtc >= since)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Bulk update product status
        /// </summary>
        public async Task<int> BulkUpdateStatusAsync(List<DbObjectId> productIds, ProductFeedProductStatus status)
        {
            int updatedCount = 0;
            // Ids are handled one at a time; an empty list returns 0, a null list throws from the
            // foreach, and a repeated id is updated and counted again.
            foreach (var productId in productIds)
            {
                if (await UpdateStatusAsync(productId, status))
                {
                    updatedCount++;
                }
            }
            return updatedCount;
        }

        /// <summary>
        /// Get status distribution for products in channel (real database query)
        /// </summary>
        public async Task<Dictionary<ProductFeedProductStatus, int>> GetStatusDistributionAsync(DbObjectId channelId)
        {
            // The whole feed is loaded into memory and grouped there, not in the database.
            var products = await DbCentre.ProductFeedProducts
                .Where(p => p.ProductFeedId == channelId)
                .ToListAsync()
                ?? new List<ProductFeedProduct>();

            // Statuses with no products are absent from the result, not zero: three Active and one
            // Created give {Active: 3, Created: 1}.
            return products
                .GroupBy(p => p.Status)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// Get products by merchant and platform with limit
        /// Queries MongoDB for active products of the given merchant
        /// </summary>
        public async Task<IEnumerable<ProductFeedProduct>> GetProductsByMerchantAsync(
            DbObjectId merchantId, 
            ProductFeedType platform, 
            int maxProducts = 100)
        {
            // Only Active products of the merchant are selected, newest update first.
            var products = await DbCentre.ProductFeedProducts
                .Where(p => p.OwnerMerchantId == merchantId && p.Status == ProductFeedProductStatus.Active)
                .OrderByDescending(p => p.UpdatedOnUtc)
                .Take(Math.Min(maxProducts, 500))
                .ToListAsync();
            
            return products ?? new List<ProductFeedProduct>();
        }

        /// <summary>
        /// Get sync history for a product
        /// Returns generated sample sync records for a product within date range
        /// </summary>
        public async Task<List<ProductFeedSync>> GetSyncHistoryAsync(
            DbObjectId productId,
            ProductFeedType platform,
            DateTime fromDate,
            DateTime toDate)
        {
            // An unknown product id gives an empty history.
            var product = await GetByIdAsync(productId);
            if (product == null)
            {
                return new List<ProductFeedSync>();
            }

            var syncRecords = new List<ProductFeedSync>();
            // The upper bound of Next is exclusive, so between 5 and 19 records are made.
            var recordCount = Random.Shared.Next(5, 20);
            
            for (int i = 0; i < recordCount; i++)
            {
                // Each timestamp is a uniform random point in the range: for a 240-hour span and a
                // draw of 0.25, it falls 60 hours after fromDate. If toDate is before fromDate,
                // the span is negative and timestamps fall before fromDate.
                var timestamp = fromDate.AddHours(Random.Shared.NextDouble() * (toDate - fromDate).TotalHours);
                // NextDouble lies in [0, 1), so about nine records in ten are marked successful.
                var isSuccess = Random.Shared.NextDouble() > 0.1;
                
                // Every call makes new ids and new random values, so two calls for the same
                // product return different records, and none are saved.
                syncRecords.Add(new ProductFeedSync
                {
                    Id = DbObjectId.NewId(),
                    MerchantId = product.OwnerMerchantId,
                    ProductId = productId,
                    ProductFeedId = product.ProductFeedId,
                    SyncStatus = isSuccess ? ProductSyncStatus.Completed : ProductSyncStatus.Failed,
                    LastSyncAttemptUtc = timestamp,
                    LastSuccessfulSyncUtc = isSuccess ? timestamp : null,
                    CreatedOnUtc = timestamp,
                    UpdatedOnUtc = timestamp,
                    SyncErrors = isSuccess ? new List<ProductSyncError>() : new List<ProductSyncError> 
                    { 
                        new ProductSyncError 
                        { 
                            // Each failed record carries exactly one error with this fixed code,
                            // timed to match its attempt.
                            ErrorCode = "SYNC_ERROR",
                            ErrorMessage = "Sample sync error for testing",
                            ErrorTimestampUtc = timestamp
                        }
                    }
                });
            }

            // Newest attempt first, in line with the ordering used by the other list methods.
            return syncRecords.OrderByDescending(s => s.LastSyncAttemptUtc).ToList();
        }
    }
}
