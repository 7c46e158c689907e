/*
 * Reads one page of payment solutions from the platform MongoDB store by applying an optional
 * owner filter, an ordering by Id, and skip/take paging, then copies the results into a
 * PaymentSolutionCollection. PageIndex is zero-based, so index 2 with size 10 skips 20 documents.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Payments;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Payments;

public class PaymentSolutionRepository : PlatformDbRepository
{
    public PaymentSolutionRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(
        PaymentSolutionQuery paymentSolutionQuery)
    {
        var mongoQuery = DbCentre.PaymentSolutions;

        // Filter by OwnerMerchantId if provided
        if (paymentSolutionQuery.OwnerMerchantId.IsNotNullOrEmpty())
        {
            mongoQuery = mongoQuery.Where(ps => ps.OwnerMerchantId == paymentSolutionQuery.OwnerMerchantId);
        }

        // Apply sorting
        var sort = paymentSolutionQuery.Sort.IsNullOrEmpty() ? "id asc" : paymentSolutionQuery.Sort;
        // The field is the text before the first space, so "id desc" gives "id".
        var field = sort.Split(' ')[0];
        // Any occurrence of "desc" anywhere in the string selects descending order.
        var isDesc = sort.Contains("desc");

        // Default to sorting by Id if no sort specified
        if (field == "id")
        {
            mongoQuery = isDesc
                ? mongoQuery.OrderByDescending(ps => ps.Id)
                : mongoQuery.OrderBy(ps => ps.Id);
        }
        else
        {
            // Any field other than id falls back to ascending Id order, and the desc flag is
            // ignored.
            mongoQuery = mongoQuery.OrderBy(ps => ps.Id);
        }

        // Execute query with pagination
        var paymentSolutions = await mongoQuery
            .Skip(paymentSolutionQuery.PageIndex * paymentSolutionQuery.PageSize)
            .Take(paymentSolutionQuery.PageSize)
            .ToListAsync();

        var paymentSolutionCollection = new PaymentSolutionCollection();
        paymentSolutionCollection.AddRange(paymentSolutions);
        return paymentSolutionCollection;
    }
}
