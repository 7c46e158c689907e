/*
 * Stores and reads payments in the "payments" MongoDB collection through the base repository's
 * DbCentre, supporting lookup by id, paged listing optionally narrowed to one invoice, and
 * insertion. Each method logs any exception and returns null or an empty list instead of throwing,
 * so a failure looks the same as no data.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Biz.Finance;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Finance;

/// <summary>
/// MongoDB repository implementation for <see cref="Payment"/> entities using native Mongo operations.
/// </summary>
public class PaymentRepository : PlatformDbRepository<PlatformDb>, IPaymentRepository
{
    public PaymentRepository(PlatformDb dbCentre, IAppConfig appConfig) :
        base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get a single payment by its string ID.
    /// </summary>
    public async Task<Payment?> GetByIdAsync(string id)
    {
        try
        {
            var paymentsCollection = DbCentre.GetMongoDbCollection<Payment>("payments");
            // A null result covers both a missing payment and any exception, including one raised
            // while converting id to a DbObjectId.
            return await paymentsCollection.FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching payment by id: {Id}", id);
            return null;
        }
    }

    /// <summary>
    /// List payments with optional filtering by invoice.
    /// </summary>
    public async Task<List<Payment>> ListAsync(int page = 1, int pageSize = 20, string? invoiceId = null)
    {
        try
        {
            var paymentsCollection = DbCentre.GetMongoDbCollection<Payment>("payments");
            // The entire collection is fetched, and the invoice filter and paging then run in
            // memory on that list.
            var payments = (await paymentsCollection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(invoiceId))
            {
                var invId = new DbObjectId(invoiceId);
                // Payments are matched by comparing their InvoiceId with the DbObjectId built once
                // from invoiceId.
                payments = payments.Where(e => e.InvoiceId == invId).ToList();
            }

            // Paging is 1-based. For example, page 2 with pageSize 20 gives skip 20 and returns
            // items 21 to 40.
            var skip = (page - 1) * pageSize;
            return payments.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing payments: page={Page}, invoiceId={InvoiceId}", page, invoiceId);
            return new List<Payment>();
        }
    }

    /// <summary>
    /// Create a new payment document.
    /// </summary>
    public async Task<Payment?> CreateAsync(Payment payment)
    {
        try
        {
            var paymentsCollection = DbCentre.GetMongoDbCollection<Payment>("payments");
            await paymentsCollection.InsertOneAsync(payment);
            // The caller's own instance is returned after the insert. If the insert throws, null
            // is returned instead.
            return payment;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating payment: Amount={Amount}", payment.Amount);
            return null;
        }
    }
}
