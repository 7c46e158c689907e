/*
 * Declares the data-access contract for shipping provider records. It covers create, update,
 * delete and lookup by id, a filtered and paged query, and lookups by type, country, supported
 * services and rate range. It also covers counts with usage and performance statistics, bulk
 * updates, and API support calls for credentials, connectivity tests and health checks. All
 * members are asynchronous, and the interface holds no state and sets no call order.
 */
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

public interface IShippingProviderRepository
{
    // Basic CRUD operations
    Task<ShippingProvider> CreateAsync(ShippingProvider provider);
    Task<ShippingProvider> UpdateAsync(ShippingProvider provider);
    Task<bool> DeleteAsync(DbObjectId providerId);
    /// <summary>
    /// The nullable return type permits null for an id with no provider.
    /// </summary>
    Task<ShippingProvider?> GetByIdAsync(DbObjectId providerId);
    Task<ShippingProviderCollection> GetAllAsync();

    // Advanced querying
    Task<ShippingProviderCollection> GetProvidersAsync(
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
        string? sortDirection = null);

    // Provider type filtering
    Task<ShippingProviderCollection> GetByTypeAsync(ShippingProviderType providerType);
    /// <summary>
    /// countryCode is a plain string, and its expected format is not fixed by this contract.
    /// </summary>
    Task<ShippingProviderCollection> GetProvidersForCountryAsync(string countryCode);
    Task<ShippingProviderCollection> GetActiveProvidersAsync();
    /// <summary>
    /// All four flags default to false, so a call with no arguments sets none of them.
    /// </summary>
    Task<ShippingProviderCollection> GetProvidersBySupportedServicesAsync(
        bool realTimeRates = false, 
        bool tracking = false, 
        bool insurance = false,
        bool signatureConfirmation = false);

    // Geographic and service filtering
    Task<ShippingProviderCollection> GetProvidersBySupportedCountriesAsync(List<string> countryCodes);
    /// <summary>
    /// Keyed by ShippingProviderType, the same key as GetProvidersCountByTypeAsync, so the two
    /// results can be matched by type.
    /// </summary>
    Task<Dictionary<ShippingProviderType, List<ShippingProvider>>> GetProvidersGroupedByTypeAsync();
    Task<ShippingProviderCollection> SearchProvidersAsync(string searchTerm);

    // Rate and pricing operations
    Task<ShippingProviderCollection> GetProvidersByRateRangeAsync(decimal minRate, decimal maxRate, string? currency = null);
    /// <summary>
    /// count defaults to 10.
    /// </summary>
    Task<ShippingProviderCollection> GetTopRatedProvidersAsync(int count = 10);

    // Analytics and reporting
    Task<long> GetTotalProvidersCountAsync();
    /// <summary>
    /// The totals are long, while the per-type counts below are int.
    /// </summary>
    Task<long> GetActiveProvidersCountAsync();
    Task<Dictionary<ShippingProviderType, int>> GetProvidersCountByTypeAsync();
    /// <summary>
    /// Both date bounds default to null, so either end of the period can be left open.
    /// </summary>
    Task<ProviderUsageStatistics> GetProviderUsageStatisticsAsync(DbObjectId providerId, DateTime? fromDate = null, DateTime? toDate = null);
    Task<Dictionary<string, decimal>> GetProviderPerformanceMetricsAsync(DbObjectId providerId, DateTime? fromDate = null, DateTime? toDate = null);

    // Bulk operations
    Task<bool> UpdateMultipleProvidersAsync(List<ShippingProvider> providers);
    /// <summary>
    /// A single isActive value is given for every listed id, and one bool reports the whole batch.
    /// </summary>
    Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> providerIds, bool isActive);
    /// <summary>
    /// rateMultiplier is one decimal for the whole id list, not a separate value per provider.
    /// </summary>
    Task<bool> BulkUpdateProviderRatesAsync(List<DbObjectId> providerIds, decimal rateMultiplier);

    // API integration support
    Task<ShippingProviderCollection> GetProvidersRequiringApiRefreshAsync();
    /// <summary>
    /// Credentials arrive as string key-value pairs, and their key names are not fixed by this
    /// contract.
    /// </summary>
    Task<bool> UpdateProviderApiCredentialsAsync(DbObjectId providerId, Dictionary<string, string> credentials);
    /// <summary>
    /// The bool result gives pass or fail only, with no error detail.
    /// </summary>
    Task<bool> TestProviderConnectivityAsync(DbObjectId providerId);
    Task<ShippingProviderCollection> GetProvidersWithFailedHealthChecksAsync();
}
