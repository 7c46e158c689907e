/*
 * Checks that the payment solution repository filters by owning merchant and pages and sorts by
 * id. Four solutions for one merchant and one for another merchant are inserted straight into the
 * collection. Queries with a zero-based page index, sort strings and page sizes are then compared
 * against the inserted ids.
 */
using TorroZo.Common.Platform.Payments;
using TorroZo.Data.Platform.Payments;

namespace TorroZo.Data.Platform.Tests.Payments;

public class PaymentSolutionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Pages_a_merchants_payment_solutions_by_id()
    {
        var merchant = DbObjectId.NewId();
        var ids = new List<DbObjectId>();
        for (var i = 0; i < 4; i++)
        {
            var solution = new PaymentSolution { Id = DbObjectId.NewId(), OwnerMerchantId = merchant, Name = $"s{i}" };
            await Db.PaymentSolutions.InsertAsync(solution);
            ids.Add(solution.Id);
        }
        // A solution owned by another merchant, which only the unfiltered query at the end should
        // see.
        await Db.PaymentSolutions.InsertAsync(new PaymentSolution { Id = DbObjectId.NewId(), OwnerMerchantId = DbObjectId.NewId() });
        var repository = new PaymentSolutionRepository(Db, Config);

        // PageIndex is zero-based. Index 1 with size 3 skips ids[0] to ids[2] and leaves only
        // ids[3].
        var second = await repository.GetPaymentSolutionsAsync(new PaymentSolutionQuery { OwnerMerchantId = merchant, PageIndex = 1, PageSize = 3 });
        // "id desc" reverses the id order, so a page of 2 holds the two newest ids.
        var descending = await repository.GetPaymentSolutionsAsync(new PaymentSolutionQuery { OwnerMerchantId = merchant, Sort = "id desc", PageSize = 2 });
        // A sort on name is expected to leave the ascending id order in place, so the one-item
        // page holds ids[0] and not the s3 solution.
        var otherField = await repository.GetPaymentSolutionsAsync(new PaymentSolutionQuery { OwnerMerchantId = merchant, Sort = "name desc", PageSize = 1 });

        Assert.Equal(ids[3], Assert.Single(second).Id);
        Assert.Equal(new[] { ids[3], ids[2] }, descending.Select(s => s.Id));
        Assert.Equal(ids[0], Assert.Single(otherField).Id);
        // Without a merchant filter, every solution counts, including the other merchant's: 4 + 1
        // = 5.
        Assert.Equal(5, (await repository.GetPaymentSolutionsAsync(new PaymentSolutionQuery { PageSize = 10 })).Count);
    }
}
