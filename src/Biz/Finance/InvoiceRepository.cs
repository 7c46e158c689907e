/*
 * Gives the finance layer create, read, list, replace and delete access to invoices in the
 * "invoices" MongoDB collection, using the DbCentre and AppConfig held by the base repository.
 * Each method looks up the collection afresh and makes one Mongo call. Any exception is logged and
 * turned into a fallback value (null, an empty list or false) instead of being rethrown, so
 * callers must check results rather than catch errors.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Biz.Finance;
using TorroZo.Common;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Finance;

/// <summary>
/// MongoDB repository implementation for <see cref="Invoice"/> entities using native Mongo operations.
/// </summary>
public class InvoiceRepository : PlatformDbRepository<PlatformDb>, IInvoiceRepository
{
    public InvoiceRepository(PlatformDb dbCentre, IAppConfig appConfig) :
        base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get a single invoice by its string ID.
    /// </summary>
    public async Task<Invoice?> GetByIdAsync(string id)
    {
        try
        {
            var invoicesCollection = DbCentre.GetMongoDbCollection<Invoice>("invoices");
            // Any exception here, including one raised while building the DbObjectId from id, is
            // logged below and turned into null. A null result therefore does not tell a missing
            // invoice apart from a failed lookup.
            return await invoicesCollection.FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching invoice by id: {Id}", id);
            return null;
        }
    }

    /// <summary>
    /// List invoices with optional filtering by customer and status.
    /// </summary>
    public async Task<List<Invoice>> ListAsync(int page = 1, int pageSize = 20, string? customerId = null, string? status = null)
    {
        try
        {
            var invoicesCollection = DbCentre.GetMongoDbCollection<Invoice>("invoices");
            // Every invoice is loaded into memory. The customer filter, the status filter and the
            // paging below all run on this list, so the work grows with the whole collection
            // rather than with pageSize.
            var invoices = (await invoicesCollection.FindAsync(e => true)).ToList();

            if (!string.IsNullOrWhiteSpace(customerId))
            {
                var custId = new DbObjectId(customerId);
                invoices = invoices.Where(e => e.CustomerId == custId).ToList();
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                // Status is compared by its string form, ignoring case, so a status of "paid"
                // matches a Status that prints as "Paid".
                invoices = invoices.Where(e => e.Status.ToString().Equals(status, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Paging is 1-based. For example, page 3 with pageSize 20 gives skip = 40 and returns
            // items 41 to 60. LINQ Skip treats a negative count as 0, so page 0 returns the first
            // page.
            var skip = (page - 1) * pageSize;
            return invoices.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing invoices: page={Page}, customerId={CustomerId}, status={Status}", page, customerId, status);
            return new List<Invoice>();
        }
    }

    /// <summary>
    /// Create a new invoice document.
    /// </summary>
    public async Task<Invoice?> CreateAsync(Invoice invoice)
    {
        try
        {
            var invoicesCollection = DbCentre.GetMongoDbCollection<Invoice>("invoices");
            await invoicesCollection.InsertOneAsync(invoice);
            // The same instance that was passed in is returned once the insert completes without
            // throwing.
            return invoice;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating invoice: Amount={Amount}", invoice.Amount);
            return null;
        }
    }

    /// <summary>
    /// Update an existing invoice document by ID.
    /// </summary>
    public async Task<bool> UpdateAsync(Invoice invoice)
    {
        try
        {
            var invoicesCollection = DbCentre.GetMongoDbCollection<Invoice>("invoices");
            // The whole stored document is replaced by the one whose Id matches. True only means
            // the call did not throw; the match count is not checked.
            await invoicesCollection.ReplaceOneAsync(e => e.Id == invoice.Id, invoice);
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating invoice: {Id}", invoice.Id);
            return false;
        }
    }

    /// <summary>
    /// Delete an invoice document by ID.
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            var invoicesCollection = DbCentre.GetMongoDbCollection<Invoice>("invoices");
            // As with UpdateAsync, true is returned whenever the call does not throw, whether or
            // not a document matched the id.
            await invoicesCollection.DeleteOneAsync(e => e.Id == new DbObjectId(id));
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting invoice: {Id}", id);
            return false;
        }
    }
}
