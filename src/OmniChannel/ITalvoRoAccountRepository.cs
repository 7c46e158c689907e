using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Platform.OmniChannel;

namespace TorroZo.Data.Platform.OmniChannel;

/// <summary>
/// Repository interface for managing TalvoRo account balance and transaction operations
/// Handles all database operations for TalvoRoAccount entities
/// </summary>
public interface ITalvoRoAccountRepository
{
    #region CRUD Operations

    /// <summary>
    /// Creates a new TalvoRo account in the database
    /// </summary>
    /// <param name="account">The TalvoRo account to create</param>
    /// <returns>The created TalvoRo account with database-assigned ID</returns>
    Task<TalvoRoAccount> CreateAsync(TalvoRoAccount account);

    /// <summary>
    /// Updates an existing TalvoRo account in the database
    /// </summary>
    /// <param name="account">The TalvoRo account to update</param>
    /// <returns>The updated TalvoRo account</returns>
    Task<TalvoRoAccount> UpdateAsync(TalvoRoAccount account);

    /// <summary>
    /// Deletes an TalvoRo account by its unique identifier
    /// </summary>
    /// <param name="accountId">The unique identifier of the account to delete</param>
    /// <returns>True if deletion was successful, false otherwise</returns>
    Task<bool> DeleteAsync(DbObjectId accountId);

    /// <summary>
    /// Retrieves an TalvoRo account by its unique identifier
    /// </summary>
    /// <param name="accountId">The unique identifier of the account to retrieve</param>
    /// <returns>The TalvoRo account with the specified ID, or null if not found</returns>
    Task<TalvoRoAccount> GetByIdAsync(DbObjectId accountId);

    /// <summary>
    /// Retrieves all TalvoRo accounts from the database
    /// </summary>
    /// <returns>Collection of all TalvoRo accounts</returns>
    Task<TalvoRoAccountCollection> GetAllAsync();

    #endregion

    #region Query Methods

    /// <summary>
    /// Retrieves TalvoRo accounts with advanced filtering and sorting capabilities
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <param name="accountType">Optional account type to filter by</param>
    /// <param name="isActive">Optional active status filter</param>
    /// <param name="hasLowBalance">Optional low balance status filter</param>
    /// <param name="minBalance">Optional minimum balance filter</param>
    /// <param name="maxBalance">Optional maximum balance filter</param>
    /// <param name="autoRechargeEnabled">Optional auto-recharge status filter</param>
    /// <param name="lastUsedBefore">Optional last usage cutoff date</param>
    /// <param name="page">Page number for pagination (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="sortBy">Field to sort by</param>
    /// <param name="sortDirection">Sort direction (asc or desc)</param>
    /// <returns>Collection of accounts matching the specified criteria</returns>
    Task<TalvoRoAccountCollection> GetAccountsAsync(
        DbObjectId? merchantId = null,
        TalvoRoAccountType? accountType = null,
        bool? isActive = null,
        bool? hasLowBalance = null,
        decimal? minBalance = null,
        decimal? maxBalance = null,
        bool? autoRechargeEnabled = null,
        DateTime? lastUsedBefore = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null);

    /// <summary>
    /// Gets TalvoRo accounts by merchant ID
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Collection of accounts for the specified merchant</returns>
    Task<TalvoRoAccountCollection> GetByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets TalvoRo account by merchant ID and account type
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <param name="accountType">The account type</param>
    /// <returns>The TalvoRo account if found, null otherwise</returns>
    Task<TalvoRoAccount?> GetByMerchantAndTypeAsync(DbObjectId merchantId, TalvoRoAccountType accountType);

    /// <summary>
    /// Gets TalvoRo accounts by account type
    /// </summary>
    /// <param name="accountType">The account type to filter by</param>
    /// <returns>Collection of accounts of the specified type</returns>
    Task<TalvoRoAccountCollection> GetByTypeAsync(TalvoRoAccountType accountType);

    /// <summary>
    /// Gets TalvoRo active accounts
    /// </summary>
    /// <returns>Collection of active accounts</returns>
    Task<TalvoRoAccountCollection> GetActiveAccountsAsync();

    /// <summary>
    /// Gets TalvoRo accounts with low balance alerts
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of accounts with low balance</returns>
    Task<TalvoRoAccountCollection> GetLowBalanceAccountsAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets TalvoRo accounts that require attention (low balance, inactive, etc.)
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of accounts requiring attention</returns>
    Task<TalvoRoAccountCollection> GetAccountsRequiringAttentionAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets TalvoRo accounts eligible for auto-recharge
    /// </summary>
    /// <returns>Collection of accounts eligible for auto-recharge</returns>
    Task<TalvoRoAccountCollection> GetAccountsEligibleForAutoRechargeAsync();

    /// <summary>
    /// Gets TalvoRo accounts by balance range
    /// </summary>
    /// <param name="minBalance">Minimum balance</param>
    /// <param name="maxBalance">Maximum balance</param>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of accounts within the balance range</returns>
    Task<TalvoRoAccountCollection> GetAccountsByBalanceRangeAsync(decimal minBalance, decimal maxBalance, DbObjectId? merchantId = null);

    /// <summary>
    /// Gets total balance across all accounts
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Total balance across matching accounts</returns>
    Task<decimal> GetTotalBalanceAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets total available balance across all accounts
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Total available balance across matching accounts</returns>
    Task<decimal> GetTotalAvailableBalanceAsync(DbObjectId? merchantId = null);

    #endregion

    #region Aggregation and Analytics

    /// <summary>
    /// Gets total count of all TalvoRo accounts
    /// </summary>
    /// <returns>Total count of TalvoRo accounts</returns>
    Task<long> GetTotalAccountsCountAsync();

    /// <summary>
    /// Gets count of active TalvoRo accounts
    /// </summary>
    /// <returns>Count of active TalvoRo accounts</returns>
    Task<long> GetActiveAccountsCountAsync();

    /// <summary>
    /// Gets count of accounts for a specific merchant
    /// </summary>
    /// <param name="merchantId">The merchant ID</param>
    /// <returns>Count of accounts for the specified merchant</returns>
    Task<long> GetAccountsCountByMerchantAsync(DbObjectId merchantId);

    /// <summary>
    /// Gets count of accounts by type
    /// </summary>
    /// <returns>Dictionary with account type as key and count as value</returns>
    Task<Dictionary<TalvoRoAccountType, int>> GetAccountsCountByTypeAsync();

    /// <summary>
    /// Gets TalvoRo account balance statistics
    /// </summary>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Account balance statistics</returns>
    Task<AccountBalanceStatistics> GetAccountBalanceStatisticsAsync(DbObjectId? merchantId = null);

    /// <summary>
    /// Gets account usage analytics for a specific account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="fromDate">Start date for analytics period</param>
    /// <param name="toDate">End date for analytics period</param>
    /// <returns>Account usage analytics data</returns>
    Task<AccountUsageAnalytics> GetAccountUsageAnalyticsAsync(
        DbObjectId accountId,
        DateTime? fromDate = null,
        DateTime? toDate = null);

    #endregion

    #region Balance Operations

    /// <summary>
    /// Updates TalvoRo account balance
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="availableBalance">New available balance</param>
    /// <param name="pendingBalance">New pending balance</param>
    /// <param name="reservedBalance">New reserved balance</param>
    /// <returns>True if balance update was successful</returns>
    Task<bool> UpdateAccountBalanceAsync(DbObjectId accountId, decimal availableBalance, decimal pendingBalance = 0m, decimal reservedBalance = 0m);

    /// <summary>
    /// Adds funds to TalvoRo account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="amount">Amount to add</param>
    /// <param name="transactionReference">Transaction reference</param>
    /// <returns>True if funds were added successfully</returns>
    Task<bool> AddFundsAsync(DbObjectId accountId, decimal amount, string? transactionReference = null);

    /// <summary>
    /// Reserves funds in TalvoRo account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="amount">Amount to reserve</param>
    /// <param name="reservationReference">Reservation reference</param>
    /// <returns>True if funds were reserved successfully</returns>
    Task<bool> ReserveFundsAsync(DbObjectId accountId, decimal amount, string? reservationReference = null);

    /// <summary>
    /// Releases reserved funds in TalvoRo account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="amount">Amount to release</param>
    /// <param name="reservationReference">Reservation reference</param>
    /// <returns>True if funds were released successfully</returns>
    Task<bool> ReleaseReservedFundsAsync(DbObjectId accountId, decimal amount, string? reservationReference = null);

    /// <summary>
    /// Charges funds from TalvoRo account
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="amount">Amount to charge</param>
    /// <param name="description">Charge description</param>
    /// <returns>True if charge was successful</returns>
    Task<bool> ChargeAccountAsync(DbObjectId accountId, decimal amount, string? description = null);

    #endregion

    #region Bulk Operations

    /// <summary>
    /// Updates multiple TalvoRo accounts in a single bulk operation
    /// </summary>
    /// <param name="accounts">Collection of accounts to update</param>
    /// <returns>True if bulk update was successful, false otherwise</returns>
    Task<bool> UpdateMultipleAccountsAsync(List<TalvoRoAccount> accounts);

    /// <summary>
    /// Updates active status for multiple TalvoRo accounts
    /// </summary>
    /// <param name="accountIds">List of account IDs to update</param>
    /// <param name="isActive">New active status</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> accountIds, bool isActive);

    /// <summary>
    /// Processes auto-recharge for eligible TalvoRo accounts
    /// </summary>
    /// <returns>True if auto-recharge processing was successful</returns>
    Task<bool> BulkProcessAutoRechargeAsync();

    /// <summary>
    /// Updates low balance thresholds for multiple accounts
    /// </summary>
    /// <param name="accountIds">List of account IDs to update</param>
    /// <param name="threshold">New low balance threshold</param>
    /// <returns>True if bulk update was successful</returns>
    Task<bool> BulkUpdateLowBalanceThresholdsAsync(List<DbObjectId> accountIds, decimal threshold);

    #endregion

    #region Wallet Integration

    /// <summary>
    /// Updates TalvoRo account wallet credentials
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <param name="credentials">New wallet credentials to set</param>
    /// <returns>True if wallet credentials update was successful</returns>
    Task<bool> UpdateWalletCredentialsAsync(DbObjectId accountId, Dictionary<string, string> credentials);

    /// <summary>
    /// Validates TalvoRo account wallet configuration
    /// </summary>
    /// <param name="accountId">The account ID to validate</param>
    /// <returns>True if wallet configuration is valid</returns>
    Task<bool> ValidateWalletConfigurationAsync(DbObjectId accountId);

    /// <summary>
    /// Gets accounts with invalid wallet configurations
    /// </summary>
    /// <returns>Collection of accounts with invalid wallet configurations</returns>
    Task<TalvoRoAccountCollection> GetAccountsWithInvalidWalletsAsync();

    /// <summary>
    /// Refreshes wallet balance
    /// </summary>
    /// <param name="accountId">The account ID</param>
    /// <returns>True if wallet balance refresh was successful</returns>
    Task<bool> RefreshWalletBalanceAsync(DbObjectId accountId);

    #endregion

    #region Reporting and Analysis

    /// <summary>
    /// Gets TalvoRo accounts grouped by merchant for analytics purposes
    /// </summary>
    /// <returns>Dictionary with merchant ID as key and accounts as value</returns>
    Task<Dictionary<DbObjectId, List<TalvoRoAccount>>> GetAccountsGroupedByMerchantAsync();

    /// <summary>
    /// Searches TalvoRo accounts by search term
    /// </summary>
    /// <param name="searchTerm">Search term to match against accounts</param>
    /// <returns>Collection of accounts matching the search criteria</returns>
    Task<TalvoRoAccountCollection> SearchAccountsAsync(string searchTerm);

    /// <summary>
    /// Gets accounts with highest spending for a specific period
    /// </summary>
    /// <param name="count">Number of top spending accounts to return</param>
    /// <param name="fromDate">Start date for spending period</param>
    /// <param name="toDate">End date for spending period</param>
    /// <returns>Collection of accounts with highest spending</returns>
    Task<TalvoRoAccountCollection> GetTopSpendingAccountsAsync(int count = 10, DateTime? fromDate = null, DateTime? toDate = null);

    /// <summary>
    /// Gets accounts with recent activity within a specified timeframe
    /// </summary>
    /// <param name="sinceDate">Date to check activity since</param>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Collection of accounts with recent activity</returns>
    Task<TalvoRoAccountCollection> GetAccountsWithRecentActivityAsync(DateTime sinceDate, DbObjectId? merchantId = null);

    /// <summary>
    /// Gets accounts with pending charges
    /// </summary>
    /// <returns>Collection of accounts with pending charges</returns>
    Task<TalvoRoAccountCollection> GetAccountsWithPendingChargesAsync();

    /// <summary>
    /// Gets billing analytics for accounts
    /// </summary>
    /// <param name="fromDate">Start date for analytics period</param>
    /// <param name="toDate">End date for analytics period</param>
    /// <param name="merchantId">Optional merchant ID to filter by</param>
    /// <returns>Billing analytics data</returns>
    Task<object> GetBillingAnalyticsAsync(DateTime? fromDate = null, DateTime? toDate = null, DbObjectId? merchantId = null);

    #endregion
}
