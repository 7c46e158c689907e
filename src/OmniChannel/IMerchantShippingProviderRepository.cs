using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository interface for managing Merchant-specific shipping provider configurations
/// Handles all database operations for MerchantShippingProvider entities
/// </summary>
public interface IMerchantShippingProviderRepository
{
    #region CRUD Operations

    /// <summary>
    /// Creates a new merchant shipping provider in the database
    /// </summary>
    /// <param name="merchantProvider">The merchant shipping provider to create</param>
    /// <returns>The created merchant shipping provider with database-assigned ID</returns>
    Task<MerchantShippingProvider> CreateAsync(MerchantShippingProvider merchantProvider);

    /// <summary>
    /// Updates an existing merchant shipping provider in the database
    /// </summary>
    /// <param name="merchantProvider">The merchant shipping provider to update</param>
    /// <returns>The updated merchant shipping provider</returns>
    Task<MerchantShippingProvider> UpdateAsync(MerchantShippingProvider merchantProvider);

    /// <summary>
    /// Deletes a merchant shipping provider by its unique identifier
    /// </summary>
    /// <param name="merchantProviderId">The unique identifier of the merchant provider to delete</param>
    /// <returns>True if deletion was successful, false otherwise</returns>
    Task<bool> DeleteAsync(DbObjectId merchantProviderId);

    /// <summary>
    /// Retrieves a merchant shipping provider by its unique identifier
    /// </summary>
    /// <param name="merchantProviderId">The unique identifier of the merchant provider to retrieve</param>
    /// <returns>The merchant shipping provider with the specified ID, or null if not found</returns>
    Task<MerchantShippingProvider> GetByIdAsync(DbObjectId merchantProviderId);

    /// <summary>
    /// Retrieves all merchant shipping providers from the database
    /// </summary>
    /// <returns>Collection of all merchant shipping providers</returns>
    Task<MerchantShippingProviderCollection> GetAllAsync();

    #endregion

    #region Query Methods

    /// <summary>
    /// Retrieves merchant shipping providers with advanced filtering and sorting capabilities
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <param name="shippingProviderId">Optional shipping provider ID to filter by</param>
    /// <param name="isEnabled">Optional enabled status filter</param>
    /// <param name="isDefault">Optional default status filter</param>
    /// <param name="minPriorityScore">Optional minimum priority score filter</param>
    /// <param name="maxPriorityScore">Optional maximum priority score filter</param>
    /// <param name="hasCustomRates">Optional custom rates filter</param>
    /// <param name="page">Page number for pagination (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="sortBy">Field to sort by</param>
    /// <param name="sortDirection">Sort direction (asc or desc)</param>
    /// <returns>Collection of merchant providers matching the specified criteria</returns>
    Task<MerchantShippingProviderCollection> GetMerchantProvidersAsync(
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
        string? sortDirection = null);

    /// <summary>
    /// Gets merchant shipping providers by merchant ID
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Collection of merchant providers for the specified merchant</returns>
    Task<MerchantShippingProviderCollection> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets merchant shipping providers by shipping provider ID
    /// </summary>
    /// <param name="shippingProviderId">The shipping provider ID</param>
    /// <returns>Collection of merchant providers using the specified shipping provider</returns>
    Task<MerchantShippingProviderCollection> GetByShippingProviderAsync(DbObjectId shippingProviderId);

    /// <summary>
    /// Gets merchant shipping providers by enabled status
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of enabled merchant providers</returns>
    Task<MerchantShippingProviderCollection> GetEnabledMerchantProvidersAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets the default shipping provider for a specific merchant
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>The default merchant provider, or null if none is set as default</returns>
    Task<MerchantShippingProvider?> GetDefaultMerchantProviderAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets merchant providers with priority scores in the specified range
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <param name="minPriority">Minimum priority score</param>
    /// <param name="maxPriority">Maximum priority score</param>
    /// <returns>Collection of merchant providers within the priority range</returns>
    Task<MerchantShippingProviderCollection> GetByPriorityRangeAsync(DbObjectId merchantId, decimal minPriority, decimal maxPriority);

    /// <summary>
    /// Gets merchant providers grouped by merchant ID for analytics purposes
    /// </summary>
    /// <returns>Dictionary with merchant ID as key and merchant providers as value</returns>
    Task<Dictionary<DbObjectId, List<MerchantShippingProvider>>> GetProvidersGroupedByMerchantAsync();

    /// <summary>
    /// Gets merchant providers that have the highest priority for a specific merchant
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <param name="count">Number of top priority providers to return</param>
    /// <returns>Collection of top priority merchant providers</returns>
    Task<MerchantShippingProviderCollection> GetTopPriorityProvidersAsync(DbObjectId merchantId, int count = 5);

    /// <summary>
    /// Gets merchant providers that need configuration updates
    /// </summary>
    /// <returns>Collection of merchant providers needing configuration</returns>
    Task<MerchantShippingProviderCollection> GetProvidersRequiringConfigurationAsync();

    /// <summary>
    /// Gets merchant providers with custom rate adjustments
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of merchant providers with custom rates</returns>
    Task<MerchantShippingProviderCollection> GetProvidersWithCustomRatesAsync(DbObjectId? merchantId = null);

    #endregion

    #region Aggregation and Analytics

    /// <summary>
    /// Gets total count of all merchant shipping providers
    /// </summary>
    /// <returns>Total count of merchant shipping providers</returns>
    Task<long> GetTotalMerchantProvidersCountAsync();

    /// <summary>
    /// Gets count of enabled merchant shipping providers
    /// </summary>
    /// <returns>Count of enabled merchant shipping providers</returns>
    Task<long> GetEnabledMerchantProvidersCountAsync();

    /// <summary>
    /// Gets count of merchant shipping providers for a specific merchant
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Count of merchant shipping providers for the specified merchant</returns>
    Task<long> GetMerchantProvidersCountByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets merchant provider analytics including usage and performance metrics
    /// </summary>
    /// <param name="merchantId">The merchant ID for analytics</param>
    /// <param name="fromDate">Start date for analytics period</param>
    /// <param name="toDate">End date for analytics period</param>
    /// <returns>Merchant provider analytics data</returns>
    Task<MerchantProviderAnalytics> GetMerchantProviderAnalyticsAsync(
        DbObjectId merchantId,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Gets provider popularity metrics across all merchants
    /// </summary>
    /// <returns>Dictionary with shipping provider ID as key and usage count as value</returns>
    Task<Dictionary<DbObjectId, int>> GetProviderPopularityMetricsAsync();

    #endregion

    #region Bulk Operations

    /// <summary>
    /// Updates multiple merchant shipping providers in a single bulk operation
    /// </summary>
    /// <param name="merchantProviders">Collection of merchant providers to update</param>
    /// <returns>True if bulk update was successful, false otherwise</returns>
    Task<bool> UpdateMultipleMerchantProvidersAsync(List<MerchantShippingProvider> merchantProviders);

    /// <summary>
    /// Updates enabled status for multiple merchant providers
    /// </summary>
    /// <param name="merchantProviderIds">List of merchant provider IDs to update</param>
    /// <param name="isEnabled">New enabled status</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkUpdateEnabledStatusAsync(List<DbObjectId> merchantProviderIds, bool isEnabled);

    /// <summary>
    /// Updates priority scores for multiple merchant providers
    /// </summary>
    /// <param name="merchantProviderIds">List of merchant provider IDs to update</param>
    /// <param name="priorityScores">List of priority scores corresponding to each provider ID</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkUpdatePriorityScoresAsync(List<DbObjectId> merchantProviderIds, List<decimal> priorityScores);

    /// <summary>
    /// Applies rate adjustments to multiple merchant providers for a specific merchant
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <param name="rateMultiplier">Rate multiplier to apply</param>
    /// <returns>True if bulk rate adjustment was successful</returns>
    Task<bool> BulkApplyRateAdjustmentsAsync(DbObjectId merchantId, decimal rateMultiplier);

    #endregion

    #region Configuration Management

    /// <summary>
    /// Updates merchant provider credentials
    /// </summary>
    /// <param name="merchantProviderId">The merchant provider ID</param>
    /// <param name="credentials">New credentials to set</param>
    /// <returns>True if credentials update was successful</returns>
    Task<bool> UpdateMerchantProviderCredentialsAsync(DbObjectId merchantProviderId, Dictionary<string, string> credentials);

    /// <summary>
    /// Resets merchant provider to default configuration
    /// </summary>
    /// <param name="merchantProviderId">The merchant provider ID to reset</param>
    /// <returns>True if reset was successful</returns>
    Task<bool> ResetToDefaultConfigurationAsync(DbObjectId merchantProviderId);

    /// <summary>
    /// Clones merchant provider configuration to another merchant
    /// </summary>
    /// <param name="sourceMerchantProviderId">Source merchant provider ID</param>
    /// <param name="targetMerchantId">Target merchant ID</param>
    /// <returns>New merchant provider with cloned configuration</returns>
    Task<MerchantShippingProvider> CloneMerchantProviderConfigurationAsync(DbObjectId sourceMerchantProviderId, DbObjectId targetMerchantId);

    /// <summary>
    /// Validates merchant provider configuration
    /// </summary>
    /// <param name="merchantProviderId">The merchant provider ID to validate</param>
    /// <returns>True if configuration is valid</returns>
    Task<bool> ValidateMerchantProviderConfigurationAsync(DbObjectId merchantProviderId);

    #endregion
}
