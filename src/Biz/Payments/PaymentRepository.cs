/*
 * Reads and writes Payment documents in the payments_domain collection, fetching the collection
 * handle from the base repository's DbCentre in each data method. Every data method wraps its call
 * in a try/catch that logs through AppConfig and returns a fallback (null, false or an empty list)
 * instead of throwing. Callers therefore cannot tell a failed call from a missing document.
 * Listing loads the whole collection, then filters and pages it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Biz.Payments;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Payments
{
    /// <summary>
    /// Repository for payments_domain MongoDB collection
    /// </summary>
    public class PaymentRepository : PlatformDbRepository<PlatformDb>, IPaymentDomainRepository
    {
        public PaymentRepository(PlatformDb dbCentre, IAppConfig appConfig)
            : base(dbCentre, appConfig)
        {
        }

        public async Task<Payment> GetByIdAsync(string id)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<Payment>("payments_domain");
                // Any exception, including one from building the DbObjectId from the id, is logged
                // and turns into null.
                return await collection.FindOneAsync(e => e.Id == new DbObjectId(id));
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching payment by id: {Id}", id);
                return null;
            }
        }

        public async Task<List<Payment>> ListAsync(int page = 1, int pageSize = 20, string orderId = null, string customerId = null)
        {
            try
            {
                var allPayments = await DbCentre
                    .GetMongoDbCollection<Payment>("payments_domain")
                    .FindAsync(e => true);

                // All filtering and paging below happens in memory on the full collection.
                var filtered = allPayments.ToList();

                // Blank or whitespace filters are ignored, and when both filters are given a
                // payment must match both.
                if (!string.IsNullOrWhiteSpace(orderId))
                    filtered = filtered.Where(e => e.OrderId == orderId).ToList();

                if (!string.IsNullOrWhiteSpace(customerId))
                    filtered = filtered.Where(e => e.CustomerId == customerId).ToList();

                // Pages are 1-based: page 3 with pageSize 20 gives skip 40, returning items 41 to
                // 60. Page 0 gives a negative skip, which Skip treats as zero.
                var skip = (page - 1) * pageSize;
                return filtered.Skip(skip).Take(pageSize).ToList();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error listing payments: page={Page}, orderId={OrderId}, customerId={CustomerId}",
                    page, orderId, customerId);
                return new List<Payment>();
            }
        }

        public async Task<Payment> GetByOrderIdAsync(string orderId)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<Payment>("payments_domain");
                return await collection.FindOneAsync(e => e.OrderId == orderId);
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching payment by orderId: {OrderId}", orderId);
                return null;
            }
        }

        public async Task<Payment> CreateAsync(Payment payment)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<Payment>("payments_domain");
                await collection.InsertOneAsync(payment);
                // Returns the same instance that was passed in, so the caller sees any changes the
                // insert made to it.
                return payment;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error creating payment: Amount={Amount}", payment.Amount);
                return null;
            }
        }

        public async Task<bool> UpdateAsync(Payment payment)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<Payment>("payments_domain");
                // The timestamp is set on the caller's object before the replace, so it stays
                // changed even if the replace fails.
                payment.UpdatedAt = DateTime.UtcNow;
                return await collection.ReplaceOneAsync(e => e.Id == payment.Id, payment);
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error updating payment: {Id}", payment.Id);
                return false;
            }
        }

        public async Task<bool> DeleteAsync(string id)
        {
            try
            {
                var collection = DbCentre.GetMongoDbCollection<Payment>("payments_domain");
                var result = await collection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
                // True only when at least one document was removed, so an unknown id gives false.
                return result > 0;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error deleting payment: {Id}", id);
                return false;
            }
        }
    }
}
