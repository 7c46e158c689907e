/*
 * Stores and reads email account records in the platform database for one merchant at a time.
 * Reads filter on owner merchant and leave out soft-deleted records (non-null DeletedAt). Writes
 * stamp UpdatedAt. DeleteAsync is built on GetByIdAsync and UpdateAsync, so a soft delete only
 * reaches accounts that lookup can still see.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Communications;
using TorroZo.Data.Platform;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.Communications
{
    public class EmailAccountRepository : PlatformDbRepository
    {
        public EmailAccountRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }

        #region Account Queries

        /// <summary>
        /// Get all email accounts for a merchant
        /// </summary>
        public async Task<EmailAccountCollection> GetByMerchantIdAsync(DbObjectId merchantId, bool includeInactive = false)
        {
            // Soft-deleted accounts are always excluded; includeInactive only drops the IsActive
            // filter below, so deactivated but undeleted accounts can be returned.
            var query = DbCentre.EmailAccounts
                .Where(a => a.OwnerMerchantId == merchantId && a.DeletedAt == null);

            if (!includeInactive)
            {
                query = query.Where(a => a.IsActive);
            }

            // Newest accounts come first.
            var accounts = await query.OrderByDescending(a => a.CreatedAt).ToListAsync();
            var result = new EmailAccountCollection();
            result.AddRange(accounts);
            return result;
        }

        /// <summary>
        /// Get all email accounts owned by a user
        /// </summary>
        public async Task<EmailAccountCollection> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, bool includeInactive = false)
        {
            // The user match is combined with the merchant match, so an account of the same user
            // under another merchant is not returned.
            var query = DbCentre.EmailAccounts
                .Where(a => a.UserId == userId && a.OwnerMerchantId == merchantId && a.DeletedAt == null);

            if (!includeInactive)
            {
                query = query.Where(a => a.IsActive);
            }

            var accounts = await query.OrderByDescending(a => a.CreatedAt).ToListAsync();
            var result = new EmailAccountCollection();
            result.AddRange(accounts);
            return result;
        }

        /// <summary>
        /// Get account by ID
        /// </summary>
        public async Task<EmailAccount> GetByIdAsync(DbObjectId accountId, DbObjectId merchantId)
        {
            // A missing, soft-deleted or other-merchant account gives the same result; DeleteAsync
            // treats that result as null, meaning not found.
            return await DbCentre.EmailAccounts.Where(a => a.Id == accountId && a.OwnerMerchantId == merchantId && a.DeletedAt == null).FetchAsync();
        }

        /// <summary>
        /// Get account by email address
        /// </summary>
        public async Task<EmailAccount> GetByEmailAsync(string email, DbObjectId merchantId)
        {
            // The address is compared exactly as passed, with no trimming or case folding in this
            // code.
            return await DbCentre.EmailAccounts.Where(a => a.Email == email && a.OwnerMerchantId == merchantId && a.DeletedAt == null).FetchAsync();
        }

        /// <summary>
        /// Create a new email account
        /// </summary>
        public async Task<EmailAccount> CreateAsync(EmailAccount account)
        {
            // Any Id already set on the account is overwritten with a fresh one.
            account.Id = DbObjectId.NewId();
            // CreatedAt and UpdatedAt come from two separate UtcNow reads, so they can differ by a
            // few ticks.
            account.CreatedAt = DateTime.UtcNow;
            account.UpdatedAt = DateTime.UtcNow;

            await DbCentre.EmailAccounts.ReplaceAsync(account, true);
            return account;
        }

        /// <summary>
        /// Update an email account
        /// </summary>
        public async Task<EmailAccount> UpdateAsync(EmailAccount account)
        {
            // The caller's instance is changed in place and the same object is returned.
            account.UpdatedAt = DateTime.UtcNow;
            await DbCentre.EmailAccounts.ReplaceAsync(account, false);
            return account;
        }

        /// <summary>
        /// Soft delete an email account
        /// </summary>
        public async Task<bool> DeleteAsync(DbObjectId accountId, DbObjectId merchantId)
        {
            // Going through GetByIdAsync scopes the delete to the merchant and makes a repeat
            // delete return false, because an already-deleted account is no longer found.
            var account = await GetByIdAsync(accountId, merchantId);
            if (account == null) return false;

            // Clearing IsActive as well keeps the account out of active-only lists even where a
            // query checks IsActive and not DeletedAt.
            account.DeletedAt = DateTime.UtcNow;
            account.IsActive = false;
            account.UpdatedAt = DateTime.UtcNow;

            // UpdateAsync sets UpdatedAt again, replacing the value set just above.
            await UpdateAsync(account);
            return true;
        }

        /// <summary>
        /// Permanently delete an email account
        /// </summary>
        public async Task<bool> PermanentlyDeleteAsync(DbObjectId accountId)
        {
            // Unlike the reads, this matches on Id alone, so it removes soft-deleted accounts and
            // is not scoped to a merchant.
            var result = await DbCentre.EmailAccounts
                .Where(a => a.Id == accountId)
                .DeleteAsync();

            // True only when a record was actually removed; an unknown id returns false.
            return result.DeletedCount > 0;
        }

        /// <summary>
        /// Update unread count for an account
        /// </summary>
        public async Task UpdateUnreadCountAsync(DbObjectId accountId, int unreadCount)
        {
            // A field-level update matched on Id only, without loading the document; deleted
            // accounts are updated too, and an unknown id does nothing with no error.
            await DbCentre.EmailAccounts
                .Where(a => a.Id == accountId)
                .UpdateAsync(update => update
                    .Set(a => a.UnreadCount, unreadCount)
                    .Set(a => a.UpdatedAt, DateTime.UtcNow));
        }

        /// <summary>
        /// Update last sync time
        /// </summary>
        public async Task UpdateLastSyncAsync(DbObjectId accountId, DateTime syncTime)
        {
            // syncTime is stored as given, while UpdatedAt always takes the current UTC time.
            await DbCentre.EmailAccounts
                .Where(a => a.Id == accountId)
                .UpdateAsync(update => update
                    .Set(a => a.LastSyncAt, syncTime)
                    .Set(a => a.UpdatedAt, DateTime.UtcNow));
        }

        /// <summary>
        /// Update quota used
        /// </summary>
        public async Task UpdateQuotaUsedAsync(DbObjectId accountId, long quotaUsed)
        {
            // Sets the stored value to quotaUsed and does not add to it.
            await DbCentre.EmailAccounts
                .Where(a => a.Id == accountId)
                .UpdateAsync(update => update
                    .Set(a => a.QuotaUsed, quotaUsed)
                    .Set(a => a.UpdatedAt, DateTime.UtcNow));
        }

        /// <summary>
        /// Check if email exists for merchant
        /// </summary>
        public async Task<bool> EmailExistsAsync(string email, DbObjectId merchantId, DbObjectId? excludeAccountId = null)
        {
            var query = DbCentre.EmailAccounts
                .Where(a => a.Email == email && a.OwnerMerchantId == merchantId && a.DeletedAt == null);

            // Passing the account's own id lets an edit keep its current address without matching
            // itself; with no id, any undeleted account of the merchant with that address counts.
            if (excludeAccountId.HasValue)
            {
                query = query.Where(a => a.Id != excludeAccountId.Value);
            }

            return await query.AnyAsync();
        }

        #endregion
    }
}
