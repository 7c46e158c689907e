/*
 * Stores and queries the links between merchants and shipping providers, kept as
 * MerchantShippingProvider records in DbCentre.MerchantShippingProviders. Single records are
 * written through CreateAsync, which fills in an id, active status and activation time, and
 * UpdateAsync, which requires an id and stamps LastRateRequestUtc. The bulk, credential, reset,
 * clone and validate methods load records through GetByIdAsync or GetByMerchantAsync, change
 * fields, and save them back through those two methods. Most list methods return a
 * MerchantShippingProviderCollection sorted newest activation first, and return an empty
 * collection rather than null when nothing matches. Each public method except the constructor
 * wraps any exception in an InvalidOperationException whose message names the operation and keeps
 * the cause as the inner exception.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository for Merchant Shipping Provider data operations in the Omni-Channel framework
/// </summary>
public class MerchantShippingProviderRepository :
    PlatformDbRepository,
    IMerchantShippingProviderRepository
{
    /// <summary>
    /// The dependencies are only handed to the base type, and the DbCentre used by every method
    /// here is inherited from it.
    /// </summary>
    public MerchantShippingProviderRepository(PlatformDb dbCentre,
                                            Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Create a new merchant shipping provider association
    /// </summary>
    public async Task<MerchantShippingProvider> CreateAsync(MerchantShippingProvider merchantProvider)
    {
        // The try also covers the argument checks, so even the ArgumentNullException below reaches
        // the caller as the inner exception of an InvalidOperationException.
        try
        {
            // A null argument fails before any field is touched or anything is written.
            if (merchantProvider == null)
                throw new ArgumentNullException(nameof(merchantProvider));

            // Ensure the merchant provider has an ID
            if (merchantProvider.Id.IsNullOrEmpty())
                merchantProvider.Id = DbObjectId.NewId();

            // Set default values
            merchantProvider.Status = EntityStatus.Active;
            // Status and ActivatedOnUtc are always overwritten, even if the caller set them, so a
            // created record always starts active and timestamped with the current UTC time.
            merchantProvider.ActivatedOnUtc = DateTime.UtcNow;

            // Create and update use the same replace call with the same flag, so they differ only
            // in how the record is prepared beforehand.
            await DbCentre.MerchantShippingProviders.ReplaceAsync(merchantProvider, true);
            // The same instance that was passed in is returned, now carrying the generated id if
            // one was assigned.
            return merchantProvider;
        }
        catch (Exception ex)
        {
            // The message is prefixed to the inner message, so a failure of "x" reads "Failed to
            // create merchant shipping provider: x".
            throw new InvalidOperationException($"Failed to create merchant shipping provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Update an existing merchant shipping provider association
    /// </summary>
    public async Task<MerchantShippingProvider> UpdateAsync(MerchantShippingProvider merchantProvider)
    {
        // Every helper below that saves a changed record goes through this method, so each of
        // those saves also refreshes LastRateRequestUtc.
        try
        {
            if (merchantProvider == null)
                throw new ArgumentNullException(nameof(merchantProvider));

            // Unlike CreateAsync, no id is generated here, so a record without an id cannot be
            // saved through this path.
            if (merchantProvider.Id.IsNullOrEmpty())
                throw new ArgumentException("Merchant provider ID cannot be null or empty for update operation", nameof(merchantProvider));

            // Update last rate request timestamp
            merchantProvider.LastRateRequestUtc = DateTime.UtcNow;

            // The whole record is written back, so any field the caller did not load or set is
            // written with whatever value the object holds.
            await DbCentre.MerchantShippingProviders.ReplaceAsync(merchantProvider, true);
            return merchantProvider;
        }
        catch (Exception ex)
        {
            // When a bulk method below calls this one and fails, its own catch wraps this
            // exception again, so the message carries both prefixes.
            throw new InvalidOperationException($"Failed to update merchant shipping provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Delete a merchant shipping provider association
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId merchantProviderId)
    {
        // Delete is strict about its argument, while GetByIdAsync accepts an empty id and simply
        // returns null.
        try
        {
            // An empty id throws rather than returning false, so false from this method always
            // means a real query found nothing.
            if (merchantProviderId.IsNullOrEmpty())
                throw new ArgumentException("Merchant provider ID cannot be null or empty", nameof(merchantProviderId));

            // The filter matches on Id alone, so at most the records with that id are removed.
            var result = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.Id == merchantProviderId)
                .DeleteAsync();

            // True when at least one record was removed and false when the id matched nothing.
            return result.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete merchant shipping provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get a merchant shipping provider by ID
    /// </summary>
    public async Task<MerchantShippingProvider?> GetByIdAsync(DbObjectId merchantProviderId)
    {
        // The bulk, credential, reset, clone and validate methods all use this lookup, so an empty
        // id there behaves as a missing record.
        try
        {
            // An empty id returns null without querying the store.
            if (merchantProviderId.IsNullOrEmpty())
                return null;

            // Null is returned when no record has this id.
            return await DbCentre.MerchantShippingProviders
                .Where(mp => mp.Id == merchantProviderId)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant shipping provider by ID: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get all merchant shipping providers
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetAllAsync()
    {
        // The whole collection is loaded in one query with no paging.
        try
        {
            // Sorted by activation time, newest first.
            var providers = await DbCentre.MerchantShippingProviders
                .OrderByDescending(mp => mp.ActivatedOnUtc)
                .ToListAsync();

            // The collection is created first so the caller gets an empty collection, never null,
            // when the query returns nothing.
            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get all merchant shipping providers: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant shipping providers with advanced filtering
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetMerchantProvidersAsync(
        DbObjectId? merchantId = null,
        DbObjectId? shippingProviderId = null,
        bool? isEnabled = null,
        bool? isDefault = null,
        decimal? minPriorityScore = null,
        decimal? maxPriorityScore = null,
        bool? hasCustomRates = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null)
    {
        // Each filter argument left null is skipped, so a call with no arguments returns the first
        // page of every record.
        try
        {
            // The always-true Where gives a query object that the optional filters below can be
            // chained onto one at a time.
            var query = DbCentre.MerchantShippingProviders.Where(_ => true);

            // Apply filters
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(mp => mp.MerchantId == merchantId.Value);

            // An id passed but empty is treated like no id, so it does not filter the query down
            // to nothing.
            if (shippingProviderId.HasValue && !shippingProviderId.Value.IsNullOrEmpty())
                query = query.Where(mp => mp.ShippingProviderId == shippingProviderId.Value);

            // isEnabled is compared with IsActive only; unlike GetEnabledMerchantProvidersAsync,
            // Status is not checked.
            if (isEnabled.HasValue)
                query = query.Where(mp => mp.IsActive == isEnabled.Value);

            // The default-flag filter is applied on its own and is not combined with merchant or
            // active checks unless those arguments are also passed.
            if (isDefault.HasValue)
                query = query.Where(mp => mp.IsDefault == isDefault.Value);

            // Both priority bounds are inclusive; with min 2 and max 5, scores 2 and 5 are kept,
            // and a min above the max leaves nothing.
            if (minPriorityScore.HasValue)
                query = query.Where(mp => mp.PriorityScore >= minPriorityScore.Value);

            if (maxPriorityScore.HasValue)
                query = query.Where(mp => mp.PriorityScore <= maxPriorityScore.Value);

            // True keeps records with at least one service mapping and false keeps those with
            // none.
            if (hasCustomRates.HasValue)
                query = query.Where(mp => mp.ServiceMappings.Any() == hasCustomRates.Value);

            // Apply sorting
            var isDescending = sortDirection?.ToLower() == "desc";
            // Sort keys are matched case-insensitively; any other value, including null, falls
            // back to newest ActivatedOnUtc first, which is also the order the other list methods
            // here use, except the top-priority one.
            query = (sortBy?.ToLower()) switch
            {
                "priority" => isDescending ? query.OrderByDescending(mp => mp.PriorityScore) : query.OrderBy(mp => mp.PriorityScore),
                "name" => isDescending ? query.OrderByDescending(mp => mp.ProviderName) : query.OrderBy(mp => mp.ProviderName),
                "createdon" => isDescending ? query.OrderByDescending(mp => mp.ActivatedOnUtc) : query.OrderBy(mp => mp.ActivatedOnUtc),
                _ => query.OrderByDescending(mp => mp.ActivatedOnUtc)
            };

            // Apply pagination
            var skip = Math.Max(0, (page - 1) * pageSize);
            // Skip is computed just above as (page - 1) * pageSize, clamped at zero: page 3 of
            // size 50 skips 100, and page 0 gives -50, clamped to 0, so it acts like page 1.
            var providers = await query.Skip(skip).Take(pageSize).ToListAsync();

            // The same null or empty guard as in the other list methods, so an empty page gives an
            // empty collection.
            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant providers with filters: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get all merchant providers for a specific merchant
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetByMerchantAsync(DbObjectId merchantId)
    {
        // These per-merchant queries match MerchantId only, so inactive records are included.
        try
        {
            // An empty merchant id returns an empty collection without querying.
            if (merchantId.IsNullOrEmpty())
                return new MerchantShippingProviderCollection();

            // Newest activation first, the same order as GetAllAsync.
            var providers = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId)
                .OrderByDescending(mp => mp.ActivatedOnUtc)
                .ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant providers by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get all merchant providers for a specific shipping provider
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetByShippingProviderAsync(DbObjectId shippingProviderId)
    {
        // Lists every merchant linked to one shipping provider, which is the reverse of
        // GetByMerchantAsync.
        try
        {
            // An empty provider id returns an empty collection rather than throwing.
            if (shippingProviderId.IsNullOrEmpty())
                return new MerchantShippingProviderCollection();

            var providers = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.ShippingProviderId == shippingProviderId)
                .OrderByDescending(mp => mp.ActivatedOnUtc)
                .ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant providers by shipping provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get enabled merchant providers only
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetEnabledMerchantProvidersAsync(DbObjectId? merchantId = null)
    {
        // Here a record counts as enabled only when IsActive is true and Status is Active; a
        // record with only one of these set is left out.
        try
        {
            var query = DbCentre.MerchantShippingProviders
                .Where(mp => mp.IsActive == true && mp.Status == EntityStatus.Active);

            // With no merchant id, or an empty one, enabled records for all merchants are
            // returned.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(mp => mp.MerchantId == merchantId.Value);

            var providers = await query.OrderByDescending(mp => mp.ActivatedOnUtc).ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get enabled merchant providers: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get default merchant provider for a merchant
    /// </summary>
    public async Task<MerchantShippingProvider?> GetDefaultMerchantProviderAsync(DbObjectId merchantId)
    {
        // Only MerchantId, IsActive and IsDefault are checked here; Status is not.
        try
        {
            // An empty merchant id returns null, the same result as a merchant that has no
            // default.
            if (merchantId.IsNullOrEmpty())
                return null;

            // The query returns the record found for the merchant, or null when none is both
            // active and default.
            return await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId && mp.IsActive == true && mp.IsDefault)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get default merchant provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant providers by priority score range
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetByPriorityRangeAsync(DbObjectId merchantId, decimal minPriority, decimal maxPriority)
    {
        // Only active records of the merchant are returned, and Status is not checked.
        try
        {
            // An empty merchant id returns an empty collection without querying.
            if (merchantId.IsNullOrEmpty())
                return new MerchantShippingProviderCollection();

            // Bounds are inclusive, and the result is ordered by activation time, not by priority
            // score.
            var providers = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId && mp.IsActive
                    && mp.PriorityScore >= minPriority && mp.PriorityScore <= maxPriority)
                .OrderByDescending(mp => mp.ActivatedOnUtc)
                .ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers by priority range: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get all merchant providers grouped by merchant
    /// </summary>
    public async Task<Dictionary<DbObjectId, List<MerchantShippingProvider>>> GetProvidersGroupedByMerchantAsync()
    {
        // The whole collection is loaded into memory and grouped there, not in the database.
        try
        {
            // Every merchant that has at least one record becomes one key, and its list holds all
            // of its records, active or not.
            var providers = await DbCentre.MerchantShippingProviders.ToListAsync();
            // When the fetch gives null, an empty dictionary is returned instead.
            return providers?.GroupBy(mp => mp.MerchantId).ToDictionary(g => g.Key, g => g.ToList()) ?? new Dictionary<DbObjectId, List<MerchantShippingProvider>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers grouped by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant providers with highest priority scores
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetTopPriorityProvidersAsync(DbObjectId merchantId, int count = 5)
    {
        // This is the one list method here that ranks by PriorityScore instead of activation time.
        try
        {
            // An empty merchant id returns an empty collection rather than throwing.
            if (merchantId.IsNullOrEmpty())
                return new MerchantShippingProviderCollection();

            // Highest score first, capped at count; with the default of 5 and 8 matching records,
            // the 5 highest scores come back.
            var providers = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId && mp.IsActive == true && mp.Status == EntityStatus.Active)
                .OrderByDescending(mp => mp.PriorityScore)
                .Take(count)
                .ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get top priority providers: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant providers requiring configuration attention
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetProvidersRequiringConfigurationAsync()
    {
        // Selects inactive records for every merchant; inactive records are the only condition and
        // Status is ignored.
        try
        {
            // Newest activation first, like the other list queries.
            var providers = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.IsActive == false)
                .OrderByDescending(mp => mp.ActivatedOnUtc)
                .ToListAsync();

            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers requiring configuration: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant providers with custom service mappings
    /// </summary>
    public async Task<MerchantShippingProviderCollection> GetProvidersWithCustomRatesAsync(DbObjectId? merchantId = null)
    {
        // The null check on ServiceMappings comes before Any, so records whose mappings are null
        // are skipped.
        try
        {
            var query = DbCentre.MerchantShippingProviders
                .Where(mp => mp.ServiceMappings != null && mp.ServiceMappings.Any());

            // An empty or missing merchant id widens the search to all merchants.
            if (merchantId.HasValue && !merchantId.Value.IsNullOrEmpty())
                query = query.Where(mp => mp.MerchantId == merchantId.Value);

            // Newest activation first.
            var providers = await query.OrderByDescending(mp => mp.ActivatedOnUtc).ToListAsync();

            // An empty result gives an empty collection, not null.
            var result = new MerchantShippingProviderCollection();
            if (providers != null && providers.Any())
                result.AddRange(providers);

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers with custom rates: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get total count of merchant provider associations
    /// </summary>
    public async Task<long> GetTotalMerchantProvidersCountAsync()
    {
        // Counts every record regardless of status.
        try
        {
            return await DbCentre.MerchantShippingProviders.CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total merchant providers count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get count of enabled merchant provider associations
    /// </summary>
    public async Task<long> GetEnabledMerchantProvidersCountAsync()
    {
        // Uses the same two conditions as GetEnabledMerchantProvidersAsync, so this count matches
        // the length of that list when called without a merchant.
        try
        {
            return await DbCentre.MerchantShippingProviders
                .Where(mp => mp.IsActive == true && mp.Status == EntityStatus.Active)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get enabled merchant providers count: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get merchant provider count for a specific merchant
    /// </summary>
    public async Task<long> GetMerchantProvidersCountByMerchantAsync(DbObjectId merchantId)
    {
        // Counts all of the merchant's records, active or not.
        try
        {
            // An empty merchant id returns 0 without querying.
            if (merchantId.IsNullOrEmpty())
                return 0;

            // Counts records whose MerchantId matches, with no other filter.
            return await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant providers count by merchant: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get analytics for merchant provider configurations
    /// </summary>
    public async Task<MerchantProviderAnalytics> GetMerchantProviderAnalyticsAsync(
        DbObjectId merchantId,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        // All figures are worked out in memory from one fetch of the merchant's records; fromDate
        // and toDate do not enter the query.
        try
        {
            // Unlike the other per-merchant reads, an empty id throws here, and the catch below
            // wraps it.
            if (merchantId.IsNullOrEmpty())
                throw new ArgumentException("Merchant ID cannot be null or empty", nameof(merchantId));

            // Get merchant's configured providers
            var merchantProviders = await DbCentre.MerchantShippingProviders
                .Where(mp => mp.MerchantId == merchantId)
                .ToListAsync();

            // EnabledProviders counts IsActive alone; with 4 records of which 3 are active, this
            // gives total 4 and enabled 3.
            var analytics = new MerchantProviderAnalytics
            {
                TotalConfiguredProviders = merchantProviders?.Count ?? 0,
                EnabledProviders = merchantProviders?.Count(p => p.IsActive) ?? 0
            };

            // With no records, the dictionaries and name fields are left as the analytics object
            // starts them.
            if (merchantProviders != null && merchantProviders.Any())
            {
                // A merchant with two links to the same ShippingProviderId gets one entry for it.
                analytics.UsageByProvider = merchantProviders.DistinctBy(p => p.ShippingProviderId).ToDictionary(p => p.ShippingProviderId, _ => 0);
                // Records linked to providers A, A and B give two keys, A and B, each starting at
                // zero in both usage and cost.
                analytics.CostByProvider = merchantProviders.DistinctBy(p => p.ShippingProviderId).ToDictionary(p => p.ShippingProviderId, _ => 0m);
                // No performance figures are filled in, so this dictionary is always empty.
                analytics.PerformanceByProvider = new Dictionary<DbObjectId, decimal>();
                // Delivery time and total cost are always zero here.
                analytics.AverageDeliveryTime = 0;
                analytics.TotalShippingCost = 0;

                // Find most used provider (placeholder implementation)
                var mostUsedProvider = merchantProviders.OrderByDescending(p => p.ActivatedOnUtc).FirstOrDefault();
                // This is the name on the most recently activated record, active or not, and not a
                // usage count.
                analytics.MostUsedProvider = mostUsedProvider?.ProviderName;

                // Find best performing provider (placeholder implementation)
                var bestProvider = merchantProviders.Where(p => p.IsActive).OrderByDescending(p => p.ActivatedOnUtc).FirstOrDefault();
                // Only active records are considered, so this stays null when none of the
                // merchant's records is active.
                analytics.BestPerformingProvider = bestProvider?.ProviderName;
            }

            return analytics;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get merchant provider analytics: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get provider popularity metrics
    /// </summary>
    public async Task<Dictionary<DbObjectId, int>> GetProviderPopularityMetricsAsync()
    {
        // Counts how many merchant links each shipping provider has, across all merchants.
        try
        {
            // The whole collection is loaded and counted in memory.
            var providers = await DbCentre.MerchantShippingProviders.ToListAsync();
            // Provider A linked by three records and B by one gives {A: 3, B: 1}; providers with
            // no links do not appear.
            return providers?.GroupBy(mp => mp.ShippingProviderId).ToDictionary(g => g.Key, g => g.Count()) ?? new Dictionary<DbObjectId, int>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get provider popularity metrics: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Update multiple merchant providers in bulk
    /// </summary>
    public async Task<bool> UpdateMultipleMerchantProvidersAsync(List<MerchantShippingProvider> merchantProviders)
    {
        // Each record is written as given, with no id check and no LastRateRequestUtc stamp,
        // because it bypasses UpdateAsync.
        try
        {
            // An empty list returns true with no writes.
            if (merchantProviders?.Any() == false)
                return true;

            // Writes go one at a time in list order; if one fails, those already written stay
            // saved and the exception is wrapped.
            foreach (var provider in merchantProviders)
            {
                // The same replace call and flag that CreateAsync and UpdateAsync use.
                await DbCentre.MerchantShippingProviders.ReplaceAsync(provider, true);
            }

            // True only means the loop finished; failures surface as exceptions, not as false.
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update multiple merchant providers: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk update enabled status for multiple merchant providers
    /// </summary>
    public async Task<bool> BulkUpdateEnabledStatusAsync(List<DbObjectId> merchantProviderIds, bool isEnabled)
    {
        // Each id costs one read and one write, done one after another.
        try
        {
            // An empty id list returns true with no writes.
            if (merchantProviderIds?.Any() == false)
                return true;

            // Get all providers and update each individually
            foreach (var id in merchantProviderIds)
            {
                // The record is fetched fresh so that only IsActive changes and every other field
                // keeps its stored value.
                var provider = await GetByIdAsync(id);
                // Ids that match no record, including empty ids, are skipped without error.
                if (provider != null)
                {
                    // IsActive is the flag the enabled queries read, but Status is left as it was.
                    provider.IsActive = isEnabled;
                    // The save goes through UpdateAsync, so LastRateRequestUtc is also refreshed.
                    await UpdateAsync(provider);
                }
            }

            // True is returned even if no id matched a record.
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update enabled status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk update priority scores for multiple merchant providers
    /// </summary>
    public async Task<bool> BulkUpdatePriorityScoresAsync(List<DbObjectId> merchantProviderIds, List<decimal> priorityScores)
    {
        // Scores are paired with ids by position: ids [x, y] with scores [3, 7] give x the score 3
        // and y the score 7.
        try
        {
            // If either list is empty, the method returns true before the lengths are compared.
            if (merchantProviderIds?.Any() == false || priorityScores?.Any() == false)
                return true;

            // The length check runs before any write, so a mismatch changes nothing.
            if (merchantProviderIds.Count != priorityScores.Count)
                throw new ArgumentException("Provider IDs and priority scores lists must have the same count");

            // Update each provider
            for (int i = 0; i < merchantProviderIds.Count; i++)
            {
                // Each id is looked up again; ids with no record skip their score, and the loop
                // moves on.
                var provider = await GetByIdAsync(merchantProviderIds[i]);
                if (provider != null)
                {
                    // Only PriorityScore changes here, which affects GetTopPriorityProvidersAsync
                    // and the priority filters.
                    provider.PriorityScore = priorityScores[i];
                    // Each save is separate, so a failure partway leaves the earlier scores
                    // already stored.
                    await UpdateAsync(provider);
                }
            }

            // True means the loop finished; ids that matched no record are not reported.
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update priority scores: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Bulk apply rate adjustments for multiple merchant providers
    /// </summary>
    public async Task<bool> BulkApplyRateAdjustmentsAsync(DbObjectId merchantId, decimal rateMultiplier)
    {
        // An empty merchant id throws before anything is read.
        try
        {
            if (merchantId.IsNullOrEmpty())
                throw new ArgumentException("Merchant ID cannot be null or empty", nameof(merchantId));

            // Get all providers for merchant
            var providers = await GetByMerchantAsync(merchantId);
            // Process each provider
            foreach (var provider in providers)
            {
                // Each record is saved as loaded through UpdateAsync, so its LastRateRequestUtc is
                // refreshed.
                await UpdateAsync(provider);
            }

            // True once every record of the merchant has been saved; a merchant with no records
            // also gives true.
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk apply rate adjustments: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Update merchant provider credentials securely
    /// </summary>
    public async Task<bool> UpdateMerchantProviderCredentialsAsync(
        DbObjectId merchantProviderId,
        Dictionary<string, string> credentials)
    {
        // False means the record was not found; a bad id throws instead.
        try
        {
            // An empty id throws here, rather than being treated as not found.
            if (merchantProviderId.IsNullOrEmpty())
                throw new ArgumentException("Merchant provider ID cannot be null or empty", nameof(merchantProviderId));

            // A missing record gives false rather than an exception.
            var provider = await GetByIdAsync(merchantProviderId);
            if (provider == null)
                return false;

            // The stored dictionary is replaced as a whole; keys not in the new dictionary are
            // gone after the save.
            provider.ApiCredentials = credentials;
            // The save goes through UpdateAsync, which also refreshes LastRateRequestUtc.
            await UpdateAsync(provider);
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update merchant provider credentials: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reset merchant provider configuration to defaults
    /// </summary>
    public async Task<bool> ResetToDefaultConfigurationAsync(DbObjectId merchantProviderId)
    {
        // Reset clears only the service mappings; other fields keep their stored values.
        try
        {
            // An empty id throws here, rather than being treated as not found.
            if (merchantProviderId.IsNullOrEmpty())
                throw new ArgumentException("Merchant provider ID cannot be null or empty", nameof(merchantProviderId));

            // The record is loaded fresh before it is changed.
            var provider = await GetByIdAsync(merchantProviderId);
            // A missing record gives false.
            if (provider == null)
                return false;

            // With an empty mapping list, the record drops out of GetProvidersWithCustomRatesAsync
            // and matches hasCustomRates = false.
            provider.ServiceMappings = new List<ShippingServiceMapping>();
            // Saved through UpdateAsync, which also stamps LastRateRequestUtc.
            await UpdateAsync(provider);
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to reset to default configuration: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Clone merchant provider configuration to another merchant
    /// </summary>
    public async Task<MerchantShippingProvider> CloneMerchantProviderConfigurationAsync(
        DbObjectId sourceMerchantProviderId,
        DbObjectId targetMerchantId)
    {
        // Both ids are checked before any read, and a missing source record throws.
        try
        {
            // An empty source id throws before anything is read.
            if (sourceMerchantProviderId.IsNullOrEmpty())
                throw new ArgumentException("Source merchant provider ID cannot be null or empty", nameof(sourceMerchantProviderId));

            // An empty target merchant id also throws before anything is read.
            if (targetMerchantId.IsNullOrEmpty())
                throw new ArgumentException("Target merchant ID cannot be null or empty", nameof(targetMerchantId));

            // The source record is loaded fresh before it is copied.
            var sourceProvider = await GetByIdAsync(sourceMerchantProviderId);
            // This exception is caught below and wrapped again, so its message gets the clone
            // prefix.
            if (sourceProvider == null)
                throw new InvalidOperationException("Source merchant provider not found");

            // Create cloned configuration
            var clonedProvider = new MerchantShippingProvider
            {
                Id = DbObjectId.NewId(),
                MerchantId = targetMerchantId,
                ShippingProviderId = sourceProvider.ShippingProviderId,
                ProviderName = sourceProvider.ProviderName,
                IsActive = sourceProvider.IsActive,
                ServiceMappings = sourceProvider.ServiceMappings?.ToList() ?? new List<ShippingServiceMapping>(),
                Status = EntityStatus.Active,
                ActivatedOnUtc = DateTime.UtcNow
            };

            // Only the fields set in the initializer are copied, so credentials, priority score
            // and the default flag are not taken from the source; the mapping list is new, but its
            // items are the source's objects.
            return await CreateAsync(clonedProvider);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to clone merchant provider configuration: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Validate merchant provider configuration
    /// </summary>
    public async Task<bool> ValidateMerchantProviderConfigurationAsync(DbObjectId merchantProviderId)
    {
        // This check also saves its result: IsActive is overwritten with the outcome.
        try
        {
            // An empty id returns false without touching the store.
            if (merchantProviderId.IsNullOrEmpty())
                return false;

            // The record is loaded fresh from the store.
            var provider = await GetByIdAsync(merchantProviderId);
            // A missing record returns false, and nothing is written.
            if (provider == null)
                return false;

            // Basic validation
            var isValid = !provider.ShippingProviderId.IsNullOrEmpty() &&
                         !string.IsNullOrEmpty(provider.ProviderName) &&
                         provider.ApiCredentials?.Any() == true &&
                         provider.IsActive;

            // Update validation status
            provider.IsActive = isValid;
            // Because being valid requires IsActive to be true already, this save can switch a
            // record off but never on.
            await UpdateAsync(provider);

            // The same value that was just stored in IsActive.
            return isValid;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to validate merchant provider configuration: {ex.Message}", ex);
        }
    }
}
