/*
 * Looks up the stock allocations in DbCentre.SalesChannelStockAllocations that match one sales
 * channel, product, product variant or merchant id. Every method follows the same path. A null or
 * empty id returns an empty collection without querying. Otherwise the filtered, sorted query is
 * materialised with ToListAsync and copied into a new SalesChannelStockAllocationCollection.
 * Channel and merchant lookups sort by AllocationPercentage, while product and variant lookups
 * sort by CurrentAllocatedQuantity, largest first. Failures surface as an
 * InvalidOperationException that keeps the original exception as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel
{
    public partial class SalesChannelStockAllocationRepository : PlatformDbRepository, ISalesChannelStockAllocationRepository
    {
        /// <summary>
        /// Callers always get a collection back, never null, so an unknown channel simply yields an
        /// empty collection.
        /// </summary>
        public async Task<SalesChannelStockAllocationCollection> GetAllocationsBySalesChannelAsync(DbObjectId salesChannelId)
        {
            try
            {
                // This guard skips the database call, so callers cannot tell a missing id apart
                // from an id with no matching allocations.
                if (salesChannelId.IsNullOrEmpty())
                    return new SalesChannelStockAllocationCollection();

                var allocations = await DbCentre.SalesChannelStockAllocations
                    .Where(a => a.SalesChannelId == salesChannelId)
                    .OrderByDescending(a => a.AllocationPercentage)
                    .ToListAsync();

                var collection = new SalesChannelStockAllocationCollection();
                // These checks only avoid calling AddRange with nothing; the returned collection
                // is empty in either case.
                if (allocations != null && allocations.Any())
                {
                    collection.AddRange(allocations);
                }

                return collection;
            }
            catch (Exception ex)
            {
                // The prefix names which lookup failed, while the inner exception preserves the
                // driver's exception type and stack trace.
                throw new InvalidOperationException($"Failed to get allocations by sales channel: {ex.Message}", ex);
            }
        }

        public async Task<SalesChannelStockAllocationCollection> GetAllocationsByProductAsync(DbObjectId productId)
        {
            try
            {
                if (productId.IsNullOrEmpty())
                    return new SalesChannelStockAllocationCollection();

                var allocations = await DbCentre.SalesChannelStockAllocations
                    .Where(a => a.ProductId == productId)
                    .OrderByDescending(a => a.CurrentAllocatedQuantity)
                    .ToListAsync();

                var collection = new SalesChannelStockAllocationCollection();
                if (allocations != null && allocations.Any())
                {
                    collection.AddRange(allocations);
                }

                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get allocations by product: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// This works like the product lookup but is keyed on the variant id, so allocations for
        /// other variants of the same product are excluded.
        /// </summary>
        public async Task<SalesChannelStockAllocationCollection> GetAllocationsByProductVariantAsync(DbObjectId productVariantId)
        {
            try
            {
                if (productVariantId.IsNullOrEmpty())
                    return new SalesChannelStockAllocationCollection();

                var allocations = await DbCentre.SalesChannelStockAllocations
                    .Where(a => a.ProductVariantId == productVariantId)
                    .OrderByDescending(a => a.CurrentAllocatedQuantity)
                    .ToListAsync();

                var collection = new SalesChannelStockAllocationCollection();
                if (allocations != null && allocations.Any())
                {
                    collection.AddRange(allocations);
                }

                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get allocations by product variant: {ex.Message}", ex);
            }
        }

        public async Task<SalesChannelStockAllocationCollection> GetAllocationsByMerchantAsync(DbObjectId merchantId)
        {
            try
            {
                if (merchantId.IsNullOrEmpty())
                    return new SalesChannelStockAllocationCollection();

                var allocations = await DbCentre.SalesChannelStockAllocations
                    .Where(a => a.MerchantId == merchantId)
                    .OrderByDescending(a => a.AllocationPercentage)
                    .ToListAsync();

                var collection = new SalesChannelStockAllocationCollection();
                if (allocations != null && allocations.Any())
                {
                    collection.AddRange(allocations);
                }

                return collection;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get allocations by merchant: {ex.Message}", ex);
            }
        }
    }
}
