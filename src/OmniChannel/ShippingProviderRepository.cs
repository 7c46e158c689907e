/*
 * Stores and queries shipping provider records through the ShippingProviders collection of the
 * platform database, returning lists wrapped in a ShippingProviderCollection. Reads build a query
 * with Where and OrderBy, materialize it with ToListAsync, and copy any results into a new
 * collection, so callers get an empty collection rather than null. Writes stamp UpdatedOnUtc and
 * save through ReplaceAsync, either directly or through UpdateAsync. The bulk and API-related
 * methods reuse GetByIdAsync and UpdateAsync one provider at a time. Every method catches any
 * exception and rethrows it as an InvalidOperationException with a method-specific prefix, so
 * nested calls produce chained messages.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Both constructor arguments are passed straight to the base repository. Every database access in
/// this class goes through DbCentre.ShippingProviders.
/// </summary>
public class ShippingProviderRepository(PlatformDb dbCentre, IAppConfig appConfig)
    : PlatformDbRepository(dbCentre, appConfig), IShippingProviderRepository
{
    #region IShippingProviderRepository Implementation

    public async Task<ShippingProvider> CreateAsync(ShippingProvider provider)
    {
        // Argument checks sit inside the try, so a null provider reaches the caller as an
        // InvalidOperationException whose inner exception is the ArgumentNullException.
        try
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            // Callers may supply their own id; only a null or empty one is replaced with a freshly
            // generated id.
            if (provider.Id.IsNullOrEmpty())
            {
                provider.Id = DbObjectId.NewId();
            }

            // Status is forced to Active whatever the caller set, but IsActive is left as
            // supplied, and GetActiveProvidersAsync needs both.
            provider.Status = EntityStatus.Active;
            // CreatedOnUtc and UpdatedOnUtc come from two separate clock reads, so they can differ
            // by a few ticks.
            provider.CreatedOnUtc = DateTime.UtcNow;
            provider.UpdatedOnUtc = DateTime.UtcNow;

            await DbCentre.ShippingProviders.ReplaceAsync(provider, true);
            return provider;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to create shipping provider: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Saves the whole document as given, refreshing only UpdatedOnUtc. CreatedOnUtc, Status and
    /// IsActive are stored exactly as the caller holds them.
    /// </summary>
    public async Task<ShippingProvider> UpdateAsync(ShippingProvider provider)
    {
        try
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            // Unlike CreateAsync, an update never generates an id; an empty id fails here before
            // any database call.
            if (provider.Id.IsNullOrEmpty())
            {
                throw new ArgumentException("Provider ID cannot be null or empty for update operation",
                    nameof(provider));
            }

            provider.UpdatedOnUtc = DateTime.UtcNow;
            await DbCentre.ShippingProviders.ReplaceAsync(provider, true);
            return provider;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update shipping provider: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Returns true when at least one document with the id was removed and false when none matched.
    /// An empty id throws, wrapped as InvalidOperationException.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId providerId)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                throw new ArgumentException("Provider ID cannot be null or empty", nameof(providerId));
            }

            var deleteResult = await DbCentre.ShippingProviders
                .Where(p => p.Id == providerId)
                .DeleteAsync();

            return deleteResult.DeletedCount > 0;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to delete shipping provider: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// An empty id short-circuits to null without querying, so "not found" and "no id" look the
    /// same to callers.
    /// </summary>
    public async Task<ShippingProvider?> GetByIdAsync(DbObjectId providerId)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                return null;
            }

            return await DbCentre.ShippingProviders
                .Where(p => p.Id == providerId)
                .FetchAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get shipping provider by ID: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Returns every stored provider sorted by name, with no filtering on IsActive or Status.
    /// </summary>
    public async Task<ShippingProviderCollection> GetAllAsync()
    {
        try
        {
            var providers = await DbCentre.ShippingProviders
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            // The null check means a missing result list still yields an empty, non-null
            // collection; the same pattern recurs in every list method below.
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get all shipping providers: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Each filter applies only when its argument is supplied, and a supplied false is matched
    /// literally. For example, supportsTracking false returns only providers without tracking.
    /// </summary>
    public async Task<ShippingProviderCollection> GetProvidersAsync(
        ShippingProviderType? providerType = null,
        bool? isActive = null,
        bool? supportsRealTimeRates = null,
        bool? supportsTracking = null,
        bool? supportsInsurance = null,
        string? supportedCountry = null,
        string? supportedCurrency = null,
        decimal? minBaseRate = null,
        decimal? maxBaseRate = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null)
    {
        try
        {
            // The always-true predicate gives a query object that the optional filters below can
            // keep narrowing.
            var query = DbCentre.ShippingProviders.Where(_ => true);

            // Apply filters
            if (providerType.HasValue)
            {
                // Both sides are cast to int, so the match is on the enum's numeric value.
                query = query.Where(p => (int)p.ProviderType == (int)providerType.Value);
            }

            if (isActive.HasValue)
            {
                query = query.Where(p => p.IsActive == isActive.Value);
            }

            if (supportsRealTimeRates.HasValue)
            {
                query = query.Where(p => p.Capabilities.SupportsRateCalculation == supportsRealTimeRates.Value);
            }

            if (supportsTracking.HasValue)
            {
                query = query.Where(p => p.Capabilities.SupportsTracking == supportsTracking.Value);
            }

            if (supportsInsurance.HasValue)
            {
                query = query.Where(p => p.Capabilities.SupportsInsurance == supportsInsurance.Value);
            }

            if (!string.IsNullOrEmpty(supportedCountry))
            {
                // Keeps providers whose SupportedCountries list contains the given code.
                query = query.Where(p => p.SupportedCountries.Contains(supportedCountry));
            }

            if (!string.IsNullOrEmpty(supportedCurrency))
            {
                query = query.Where(p => p.CostStructure.Currency.ThreeLetterCode == supportedCurrency);
            }

            if (minBaseRate.HasValue)
            {
                // minBaseRate and maxBaseRate are inclusive and independent. Supplying only one
                // leaves the other side of the range open.
                query = query.Where(p => p.CostStructure.BaseRate >= minBaseRate.Value);
            }

            if (maxBaseRate.HasValue)
            {
                query = query.Where(p => p.CostStructure.BaseRate <= maxBaseRate.Value);
            }

            // Apply sorting
            var isDescending = sortDirection?.ToLower() == "desc";
            // sortBy is compared in lower case, so "CreatedOn" selects the createdon branch. A
            // null or unknown value falls back to name ascending, ignoring sortDirection.
            query = sortBy?.ToLower() switch
            {
                "name" => isDescending
                    ? query.OrderByDescending(p => p.Name)
                    : query.OrderBy(p => p.Name),
                "type" => isDescending
                    ? query.OrderByDescending(p => p.ProviderType)
                    : query.OrderBy(p => p.ProviderType),
                "rate" => isDescending
                    ? query.OrderByDescending(p => p.CostStructure.BaseRate)
                    : query.OrderBy(p => p.CostStructure.BaseRate),
                "createdon" => isDescending
                    ? query.OrderByDescending(p => p.CreatedOnUtc)
                    : query.OrderBy(p => p.CreatedOnUtc),
                _ => query.OrderBy(p => p.Name) // Default sort
            };

            // Apply pagination
            var skip = Math.Max(0, (page - 1) * pageSize);
            // Sorting is applied before Skip and Take, so pages follow the chosen order. pageSize
            // is passed to Take unchanged.
            var providers = await query
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers with filters: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Returns providers of one type in name order, including inactive ones, because no IsActive or
    /// Status filter is applied.
    /// </summary>
    public async Task<ShippingProviderCollection> GetByTypeAsync(ShippingProviderType providerType)
    {
        try
        {
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.ProviderType == providerType)
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers by type: {ex.Message}", ex);
        }
    }


    public async Task<ShippingProviderCollection> GetProvidersForCountryAsync(string countryCode)
    {
        try
        {
            // A null or empty code returns an empty collection without touching the database.
            if (string.IsNullOrEmpty(countryCode))
            {
                return new ShippingProviderCollection();
            }

            // Only providers with IsActive true are returned; Status is not checked here.
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.SupportedCountries.Contains(countryCode) && p.IsActive == true)
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers for country: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Both flags must hold. A provider with IsActive true but a non-Active Status, or the reverse,
    /// is excluded.
    /// </summary>
    public async Task<ShippingProviderCollection> GetActiveProvidersAsync()
    {
        try
        {
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.IsActive == true && p.Status == EntityStatus.Active)
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get active providers: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Each flag only adds a requirement when it is true; false means "don't care", not "must
    /// lack". For example, tracking true and insurance false returns active trackers whether or not
    /// they insure.
    /// </summary>
    public async Task<ShippingProviderCollection> GetProvidersBySupportedServicesAsync(
        bool realTimeRates = false,
        bool tracking = false,
        bool insurance = false,
        bool signatureConfirmation = false)
    {
        try
        {
            // The base query already restricts results to providers with IsActive true, before any
            // capability filters.
            var query = DbCentre.ShippingProviders.Where(p => p.IsActive == true);

            if (realTimeRates)
            {
                query = query.Where(p => p.Capabilities.SupportsRateCalculation == true);
            }

            if (tracking)
            {
                query = query.Where(p => p.Capabilities.SupportsTracking == true);
            }

            if (insurance)
            {
                query = query.Where(p => p.Capabilities.SupportsInsurance == true);
            }

            if (signatureConfirmation)
            {
                query = query.Where(p => p.Capabilities.SupportsSignatureConfirmation == true);
            }

            var providers = await query.OrderBy(p => p.Name).ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers by supported services: {ex.Message}", ex);
        }
    }


    public async Task<ShippingProviderCollection> GetProvidersBySupportedCountriesAsync(List<string> countryCodes)
    {
        try
        {
            // A null or empty list returns an empty collection rather than matching every
            // provider.
            if (countryCodes == null || !countryCodes.Any())
            {
                return new ShippingProviderCollection();
            }

            // A provider matches if it supports any one of the listed codes. With ["DE", "FR"], a
            // provider listing only FR is included.
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.IsActive == true && countryCodes.Any(country => p.SupportedCountries.Contains(country)))
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers by supported countries: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Loads every provider into memory and groups them there. Types with no stored providers are
    /// absent from the dictionary rather than mapped to empty lists.
    /// </summary>
    public async Task<Dictionary<ShippingProviderType, List<ShippingProvider>>>
        GetProvidersGroupedByTypeAsync()
    {
        try
        {
            var allProviders = await DbCentre.ShippingProviders.ToListAsync();

            var grouped = allProviders?
                .GroupBy(p => p.ProviderType)
                .ToDictionary(g => g.Key, g => g.ToList());

            // The fallback guarantees a non-null dictionary even when the fetch yields null.
            return grouped ?? new Dictionary<ShippingProviderType, List<ShippingProvider>>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers grouped by type: {ex.Message}", ex);
        }
    }


    public async Task<ShippingProviderCollection> SearchProvidersAsync(string searchTerm)
    {
        try
        {
            // Null, empty or whitespace-only terms return an empty collection without a query.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return new ShippingProviderCollection();
            }

            // A provider matches when its Name or its Description contains the term. Results are
            // sorted by name.
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.Name.Contains(searchTerm) ||
                            p.Description.Contains(searchTerm) ||
                            p.Name.Contains(searchTerm))
                .OrderBy(p => p.Name)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to search providers: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Both bounds are inclusive. With minRate 5 and maxRate 10, base rates of exactly 5 and 10 are
    /// included. If minRate exceeds maxRate, no provider can satisfy both bounds and the result is
    /// empty.
    /// </summary>
    public async Task<ShippingProviderCollection> GetProvidersByRateRangeAsync(decimal minRate, decimal maxRate,
        string? currency = null)
    {
        try
        {
            var query = DbCentre.ShippingProviders
                .Where(p => p.CostStructure.BaseRate >= minRate &&
                            p.CostStructure.BaseRate <= maxRate);

            if (!string.IsNullOrEmpty(currency))
            {
                // The currency filter compares the full three-letter code of the cost structure's
                // currency with the given text.
                query = query.Where(p => p.CostStructure.Currency.ThreeLetterCode == currency);
            }

            // Results are ordered by ascending base rate, unlike most other lists here, which sort
            // by name.
            var providers = await query.OrderBy(p => p.CostStructure.BaseRate).ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers by rate range: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Takes the first count active providers, ordered by name and then by base rate when names
    /// tie.
    /// </summary>
    public async Task<ShippingProviderCollection> GetTopRatedProvidersAsync(int count = 10)
    {
        try
        {
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.IsActive == true)
                .OrderBy(p => p.Name)
                .ThenBy(p => p.CostStructure.BaseRate) // Then by cost efficiency
                .Take(count)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get top rated providers: {ex.Message}", ex);
        }
    }

    #endregion

    #region Statistics and Analytics

    /// <summary>
    /// Counts every stored document, whatever its IsActive or Status.
    /// </summary>
    public async Task<long> GetTotalProvidersCountAsync()
    {
        try
        {
            return await DbCentre.ShippingProviders.CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get total providers count: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Uses the same filter as GetActiveProvidersAsync, so this count matches the size of that
    /// list.
    /// </summary>
    public async Task<long> GetActiveProvidersCountAsync()
    {
        try
        {
            return await DbCentre.ShippingProviders
                .Where(p => p.IsActive == true && p.Status == EntityStatus.Active)
                .CountAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get active providers count: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Reads all providers and counts per type in memory. Inactive providers are included, and
    /// types with no providers are missing from the result.
    /// </summary>
    public async Task<Dictionary<ShippingProviderType, int>> GetProvidersCountByTypeAsync()
    {
        try
        {
            var providers = await DbCentre.ShippingProviders.ToListAsync();

            var grouped = providers?
                .GroupBy(p => p.ProviderType)
                .ToDictionary(g => g.Key, g => g.Count());

            return grouped ?? new Dictionary<ShippingProviderType, int>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers count by type: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Unlike GetProviderPerformanceMetricsAsync, a missing provider throws here. The error arrives
    /// wrapped twice, first as "Provider not found" and then under this method's prefix.
    /// </summary>
    public async Task<ProviderUsageStatistics> GetProviderUsageStatisticsAsync(
        DbObjectId providerId,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                throw new ArgumentException("Provider ID cannot be null or empty", nameof(providerId));
            }

            var provider = await GetByIdAsync(providerId);
            if (provider == null)
            {
                throw new InvalidOperationException("Provider not found");
            }

            // Only AverageShipmentCost is taken from stored data, copied from the provider's base
            // rate. The counts and rates are zero, and the breakdown dictionaries start empty.
            return new ProviderUsageStatistics
            {
                TotalShipments = 0,
                TotalRevenue = 0,
                AverageShipmentCost = provider.CostStructure.BaseRate,
                SuccessRate = 0.0m,
                AverageDeliveryTime = 0.0m,
                ShipmentsByService = new Dictionary<string, int>(),
                ShipmentsByCountry = new Dictionary<string, int>()
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get provider usage statistics: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// A missing provider yields an empty dictionary instead of an exception, so callers must check
    /// for keys before reading them.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetProviderPerformanceMetricsAsync(DbObjectId providerId,
        DateTime? fromDate = null, DateTime? toDate = null)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                throw new ArgumentException("Provider ID cannot be null or empty", nameof(providerId));
            }

            var provider = await GetByIdAsync(providerId);
            if (provider == null)
            {
                return new Dictionary<string, decimal>();
            }

            // The key names are the contract with callers. Only AverageShipmentCost comes from
            // stored data; every other entry is zero.
            return new Dictionary<string, decimal>
            {
                ["TotalShipments"] = 0,
                ["TotalRevenue"] = 0,
                ["AverageShipmentCost"] = provider.CostStructure.BaseRate,
                ["SuccessfulDeliveryRate"] = 0.0m,
                ["AverageDeliveryTime"] = 0.0m,
                ["AverageRating"] = 0.0m,
                ["OnTimeDeliveryRate"] = 0.0m,
                ["DamageRate"] = 0.0m,
                ["LostPackageRate"] = 0.0m
            };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get provider performance metrics: {ex.Message}", ex);
        }
    }

    #endregion

    #region Bulk Operations

    /// <summary>
    /// Replaces each provider directly, bypassing UpdateAsync's id check. The writes are sequential
    /// and not grouped, so if one fails, the earlier ones stay saved and the rest are skipped.
    /// </summary>
    public async Task<bool> UpdateMultipleProvidersAsync(List<ShippingProvider> providers)
    {
        try
        {
            // A null or empty list counts as success, and the method returns true without writing.
            if (providers == null || !providers.Any())
            {
                return true;
            }

            foreach (var provider in providers)
            {
                provider.UpdatedOnUtc = DateTime.UtcNow;
                await DbCentre.ShippingProviders.ReplaceAsync(provider, true);
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update multiple providers: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Ids that find no provider, including empty ids, for which GetByIdAsync returns null, are
    /// skipped silently. The method still returns true even if nothing changed.
    /// </summary>
    public async Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> providerIds, bool isActive)
    {
        try
        {
            if (providerIds == null || !providerIds.Any())
            {
                return true;
            }

            foreach (var providerId in providerIds)
            {
                var provider = await GetByIdAsync(providerId);
                if (provider != null)
                {
                    provider.IsActive = isActive;
                    provider.UpdatedOnUtc = DateTime.UtcNow;
                    // Errors from UpdateAsync are wrapped again here, so messages chain, for
                    // example "Failed to bulk update active status: Failed to update shipping
                    // provider: …".
                    await UpdateAsync(provider);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update active status: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Scales three cost fields by the same factor, one provider at a time. For example, with a
    /// multiplier of 1.1, a BaseRate of 10 becomes 11, a PerShipmentFee of 2 becomes 2.2, and a
    /// FuelSurchargePercentage of 5 becomes 5.5.
    /// </summary>
    public async Task<bool> BulkUpdateProviderRatesAsync(List<DbObjectId> providerIds, decimal rateMultiplier)
    {
        try
        {
            if (providerIds == null || !providerIds.Any())
            {
                return true;
            }

            foreach (var providerId in providerIds)
            {
                var provider = await GetByIdAsync(providerId);
                // Missing providers are skipped. A failure partway leaves the providers already
                // processed at their new rates, so rerunning the call on the same list multiplies
                // those again.
                if (provider != null)
                {
                    provider.CostStructure.BaseRate *= rateMultiplier;
                    provider.CostStructure.PerShipmentFee *= rateMultiplier;
                    provider.CostStructure.FuelSurchargePercentage *= rateMultiplier;
                    provider.UpdatedOnUtc = DateTime.UtcNow;
                    await UpdateAsync(provider);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to bulk update provider rates: {ex.Message}", ex);
        }
    }

    #endregion

    #region API Integration Support

    /// <summary>
    /// Returns all active providers, least recently updated first. There is no age cutoff, so the
    /// list shrinks only through the IsActive filter.
    /// </summary>
    public async Task<ShippingProviderCollection> GetProvidersRequiringApiRefreshAsync()
    {
        try
        {
            var providers = await DbCentre.ShippingProviders
                .Where(p => p.IsActive)
                .OrderBy(p => p.UpdatedOnUtc)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers requiring API refresh: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Loads the provider and saves it again with a fresh UpdatedOnUtc. Returns false when no
    /// provider has the id, and true after a successful save.
    /// </summary>
    public async Task<bool> UpdateProviderApiCredentialsAsync(DbObjectId providerId,
        Dictionary<string, string> credentials)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                throw new ArgumentException("Provider ID cannot be null or empty", nameof(providerId));
            }

            var provider = await GetByIdAsync(providerId);
            if (provider == null)
            {
                return false;
            }

            provider.UpdatedOnUtc = DateTime.UtcNow;
            await UpdateAsync(provider);
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to update provider API credentials: {ex.Message}", ex);
        }
    }


    /// <summary>
    /// Empty ids and unknown providers both return false, without writing anything.
    /// </summary>
    public async Task<bool> TestProviderConnectivityAsync(DbObjectId providerId)
    {
        try
        {
            if (providerId.IsNullOrEmpty())
            {
                return false;
            }

            var provider = await GetByIdAsync(providerId);
            if (provider == null)
            {
                return false;
            }

            // Simulate connectivity test
            var isConnected = provider.ApiConfig.RequiredCredentials?.Any() == true;

            // The save happens whether or not the check passed. That moves the provider to the end
            // of GetProvidersRequiringApiRefreshAsync and out of the stale branch of
            // GetProvidersWithFailedHealthChecksAsync for 24 hours.
            provider.UpdatedOnUtc = DateTime.UtcNow;
            await UpdateAsync(provider);

            return isConnected;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to test provider connectivity: {ex.Message}", ex);
        }
    }


    public async Task<ShippingProviderCollection> GetProvidersWithFailedHealthChecksAsync()
    {
        try
        {
            // Matches inactive providers, or any provider not updated in the last 24 hours.
            // Checked at noon, a provider last updated at 11:00 the previous day is 25 hours old
            // and included; one updated at 13:00 the previous day is not.
            var providers = await DbCentre.ShippingProviders
                .Where(p => !p.IsActive || p.UpdatedOnUtc < DateTime.UtcNow.AddHours(-24))
                .OrderBy(p => p.UpdatedOnUtc)
                .ToListAsync();

            var collection = new ShippingProviderCollection();
            if (providers != null && providers.Any())
            {
                collection.AddRange(providers);
            }

            return collection;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to get providers with failed health checks: {ex.Message}", ex);
        }
    }

    #endregion
}
