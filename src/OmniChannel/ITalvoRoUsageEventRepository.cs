using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository interface for managing TalvoRo usage events and billing tracking
/// Handles all database operations for TalvoRoUsageEvent entities
/// </summary>
public interface ITalvoRoUsageEventRepository
{
    #region CRUD Operations

    /// <summary>
    /// Creates a new TalvoRo usage event in the database
    /// </summary>
    /// <param name="usageEvent">The TalvoRo usage event to create</param>
    /// <returns>The created TalvoRo usage event with database-assigned ID</returns>
    Task<TalvoRoUsageEvent> CreateAsync(TalvoRoUsageEvent usageEvent);

    /// <summary>
    /// Updates an existing TalvoRo usage event in the database
    /// </summary>
    /// <param name="usageEvent">The TalvoRo usage event to update</param>
    /// <returns>The updated TalvoRo usage event</returns>
    Task<TalvoRoUsageEvent> UpdateAsync(TalvoRoUsageEvent usageEvent);

    /// <summary>
    /// Deletes an TalvoRo usage event by its unique identifier
    /// </summary>
    /// <param name="usageEventId">The unique identifier of the usage event to delete</param>
    /// <returns>True if deletion was successful, false otherwise</returns>
    Task<bool> DeleteAsync(DbObjectId usageEventId);

    /// <summary>
    /// Retrieves an TalvoRo usage event by its unique identifier
    /// </summary>
    /// <param name="usageEventId">The unique identifier of the usage event to retrieve</param>
    /// <returns>The TalvoRo usage event with the specified ID, or null if not found</returns>
    Task<TalvoRoUsageEvent> GetByIdAsync(DbObjectId usageEventId);

    /// <summary>
    /// Retrieves all TalvoRo usage events from the database
    /// </summary>
    /// <returns>Collection of all TalvoRo usage events</returns>
    Task<TalvoRoUsageEventCollection> GetAllAsync();

    #endregion

    #region Query Methods

    /// <summary>
    /// Retrieves TalvoRo usage events with advanced filtering and sorting capabilities
    /// </summary>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <param name="usageType">Optional usage type to filter by</param>
    /// <param name="processed">Optional processed status filter</param>
    /// <param name="billingProcessed">Optional billing processed status filter</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <param name="minAmount">Optional minimum amount filter</param>
    /// <param name="maxAmount">Optional maximum amount filter</param>
    /// <param name="page">Page number for pagination (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="sortBy">Field to sort by</param>
    /// <param name="sortDirection">Sort direction (asc or desc)</param>
    /// <returns>Collection of usage events matching the specified criteria</returns>
    Task<TalvoRoUsageEventCollection> GetUsageEventsAsync(
        DbObjectId? accountId = null,
        DbObjectId? merchantId = null,
        TalvoRoUsageType? usageType = null,
        bool? processed = null,
        bool? billingProcessed = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        decimal? minAmount = null,
        decimal? maxAmount = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null);

    /// <summary>
    /// Gets usage events by account ID
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <returns>Collection of usage events for the specified account</returns>
    Task<TalvoRoUsageEventCollection> GetByAccountAsync(DbObjectId accountId);

    /// <summary>
    /// Gets usage events by merchant ID
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Collection of usage events for the specified merchant</returns>
    Task<TalvoRoUsageEventCollection> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets usage events by usage type
    /// </summary>
    /// <param name="usageType">The usage type to filter by</param>
    /// <returns>Collection of usage events of the specified type</returns>
    Task<TalvoRoUsageEventCollection> GetByUsageTypeAsync(TalvoRoUsageType usageType);

    /// <summary>
    /// Gets unprocessed TalvoRo usage events
    /// </summary>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <returns>Collection of unprocessed usage events</returns>
    Task<TalvoRoUsageEventCollection> GetUnprocessedEventsAsync(DbObjectId? accountId = null);

    /// <summary>
    /// Gets TalvoRo usage events pending billing
    /// </summary>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <returns>Collection of usage events pending billing</returns>
    Task<TalvoRoUsageEventCollection> GetEventsPendingBillingAsync(DbObjectId? accountId = null);

    /// <summary>
    /// Marks TalvoRo usage events as billing processed
    /// </summary>
    /// <param name="eventIds">List of usage event IDs to mark as processed</param>
    /// <param name="processedUtc">Processing timestamp</param>
    /// <returns>True if events were marked as processed successfully</returns>
    Task<bool> MarkEventsAsBillingProcessedAsync(List<DbObjectId> eventIds, DateTime processedUtc);

    /// <summary>
    /// Gets TalvoRo usage events for a specific billing period
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="startDate">Start date of billing period</param>
    /// <param name="endDate">End date of billing period</param>
    /// <returns>Collection of usage events for the billing period</returns>
    Task<TalvoRoUsageEventCollection> GetEventsForBillingPeriodAsync(DbObjectId accountId, DateTime startDate, DateTime endDate);

    /// <summary>
    /// Calculates total usage amount for an account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <param name="usageType">Optional usage type filter</param>
    /// <returns>Total usage amount</returns>
    Task<decimal> CalculateTotalUsageAmountAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        TalvoRoUsageType? usageType = null);

    /// <summary>
    /// Gets TalvoRo usage summary for an account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Usage summary data</returns>
    Task<UsageSummary> GetUsageSummaryAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    #endregion

    #region Aggregation and Analytics

    /// <summary>
    /// Gets total count of all TalvoRo usage events
    /// </summary>
    /// <returns>Total count of usage events</returns>
    Task<long> GetTotalUsageEventsCountAsync();

    /// <summary>
    /// Gets count of processed TalvoRo usage events
    /// </summary>
    /// <returns>Count of processed usage events</returns>
    Task<long> GetProcessedEventsCountAsync();

    /// <summary>
    /// Gets count of usage events for a specific account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <returns>Count of usage events for the specified account</returns>
    Task<long> GetUsageEventsCountByAccountAsync(DbObjectId accountId);

    /// <summary>
    /// Gets count of usage events by type
    /// </summary>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Dictionary with usage type as key and count as value</returns>
    Task<Dictionary<TalvoRoUsageType, int>> GetUsageEventsCountByTypeAsync(
        DbObjectId? accountId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Gets TalvoRo usage analytics for an account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Usage analytics data</returns>
    Task<UsageAnalytics> GetUsageAnalyticsAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Gets top usage accounts by total amount
    /// </summary>
    /// <param name="count">Number of top accounts to return</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>List of top usage accounts with their total amounts</returns>
    Task<List<TopUsageAccount>> GetTopUsageAccountsAsync(
        int count = 10,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    #endregion

    #region Bulk Operations

    /// <summary>
    /// Creates multiple TalvoRo usage events in a single bulk operation
    /// </summary>
    /// <param name="usageEvents">Collection of usage events to create</param>
    /// <returns>List of created usage events with their database-assigned IDs</returns>
    Task<List<TalvoRoUsageEvent>> CreateMultipleAsync(List<TalvoRoUsageEvent> usageEvents);

    /// <summary>
    /// Updates multiple TalvoRo usage events as processed in a single bulk operation
    /// </summary>
    /// <param name="eventIds">List of usage event IDs to mark as processed</param>
    /// <param name="processedUtc">Processing timestamp</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkMarkAsProcessedAsync(List<DbObjectId> eventIds, DateTime processedUtc);

    /// <summary>
    /// Updates billing status for multiple TalvoRo usage events
    /// </summary>
    /// <param name="eventIds">List of usage event IDs to update</param>
    /// <param name="billingProcessed">New billing processed status</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkUpdateBillingStatusAsync(List<DbObjectId> eventIds, bool billingProcessed);

    /// <summary>
    /// Deletes old processed TalvoRo usage events
    /// </summary>
    /// <param name="cutoffDate">Cutoff date for deletion</param>
    /// <returns>Number of events deleted</returns>
    Task<int> DeleteOldProcessedEventsAsync(DateTime cutoffDate);

    #endregion

    #region Reporting and Analysis

    /// <summary>
    /// Gets TalvoRo usage events grouped by usage type for analytics purposes
    /// </summary>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Dictionary with usage type as key and events as value</returns>
    Task<Dictionary<TalvoRoUsageType, List<TalvoRoUsageEvent>>> GetEventsGroupedByTypeAsync(
        DbObjectId? accountId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Gets TalvoRo usage events grouped by date for trend analysis
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Dictionary with date as key and events as value</returns>
    Task<Dictionary<DateTime, List<TalvoRoUsageEvent>>> GetEventsGroupedByDateAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Searches TalvoRo usage events by search term
    /// </summary>
    /// <param name="searchTerm">Search term to match against usage events</param>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <returns>Collection of usage events matching the search criteria</returns>
    Task<TalvoRoUsageEventCollection> SearchUsageEventsAsync(string searchTerm, DbObjectId? accountId = null);

    /// <summary>
    /// Gets TalvoRo usage events with amounts exceeding a threshold
    /// </summary>
    /// <param name="threshold">Amount threshold</param>
    /// <param name="accountId">Optional account ID to filter by</param>
    /// <param name="fromDate">Optional start date filter</param>
    /// <param name="toDate">Optional end date filter</param>
    /// <returns>Collection of high-amount usage events</returns>
    Task<TalvoRoUsageEventCollection> GetHighAmountEventsAsync(
        decimal threshold,
        DbObjectId? accountId = null,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    /// <summary>
    /// Gets TalvoRo usage trends for billing analysis
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Start date for trend analysis</param>
    /// <param name="toDate">End date for trend analysis</param>
    /// <param name="groupBy">Grouping period</param>
    /// <returns>Usage trend data</returns>
    Task<UsageTrends> GetUsageTrendsAsync(
        DbObjectId accountId,
        DateTime fromDate,
        DateTime toDate,
        string groupBy = "day");

    #endregion
}
