/*
 * Integration tests cover document template storage and stored PDF generation results. The
 * template test shows which templates a merchant sees by document type and by name, and that a
 * system template cannot be deleted. The result tests build records with Job, then check
 * statistics for a period, the order of pending work, lookups by merchant and job id, and removal
 * of old completed results.
 */
using TorroZo.Common.Platform.Documents;
using TorroZo.Data.Platform.Documents;

namespace TorroZo.Data.Platform.Tests.Documents;

public class DocumentTemplateRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task Finds_a_merchants_own_and_shared_templates_and_keeps_system_ones()
    {
        var repository = new DocumentTemplateRepository(Db, Config);
        // Local helper: every template is an invoice, and a null owner with system set makes a
        // system template.
        Task<DocumentTemplate> Create(string name, DbObjectId? owner, bool system = false,
            DocumentTemplateStatus status = DocumentTemplateStatus.Active)
            => repository.CreateAsync(new DocumentTemplate
            {
                Name = name, OwnerMerchantId = owner, IsSystemTemplate = system, Status = status, DocumentType = PdfDocumentType.Invoice
            });
        var system = await Create("Invoice", null, system: true);
        var own = await Create("My invoice", _merchant);
        await Create("Draft", _merchant, status: DocumentTemplateStatus.Draft);
        await Create("Theirs", DbObjectId.NewId());

        // With a merchant, the system invoice and the merchant's active template come back, system
        // first; the draft and the other merchant's template are left out.
        Assert.Equal(new[] { system.Id, own.Id }, (await repository.GetByDocumentTypeAsync(PdfDocumentType.Invoice, _merchant)).Select(t => t.Id));
        // Without a merchant, only system templates are returned.
        Assert.Equal(system.Id, Assert.Single(await repository.GetByDocumentTypeAsync(PdfDocumentType.Invoice)).Id);
        Assert.Equal(own.Id, (await repository.GetByNameAsync("My invoice", _merchant)).Id);
        // A merchant-owned name is not found when no merchant is given.
        Assert.Null(await repository.GetByNameAsync("My invoice"));
        var ownInvoice = await Create("Invoice", _merchant);
        // Once the merchant has its own 'Invoice', a lookup by that name returns it rather than
        // the system template of the same name.
        Assert.Equal(ownInvoice.Id, (await repository.GetByNameAsync("Invoice", _merchant)).Id);

        await repository.IncrementUsageAsync(own.Id);
        await repository.IncrementUsageAsync(own.Id);
        // UsageCount starts at zero and each increment adds one, so two calls give 2.
        Assert.Equal(2, (await repository.GetByIdAsync(own.Id)).UsageCount);
        // Deleting the system template reports false. Deleting own succeeds once, and a second
        // attempt reports false.
        Assert.False(await repository.DeleteAsync(system.Id));
        Assert.True(await repository.DeleteAsync(own.Id));
        Assert.False(await repository.DeleteAsync(own.Id));
    }
}

public class PdfGenerationResultRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// Builds a result with a fresh JobId; size and completion time stay null unless they are
    /// given.
    /// </summary>
    private static PdfGenerationResult Job(PdfGenerationStatus status, DateTime started, long durationMs = 0, long? size = null,
        DateTime? completed = null)
        => new() { JobId = Guid.NewGuid().ToString(), Status = status, StartedAtUtc = started, DurationMs = durationMs, FileSizeBytes = size,
                   CompletedAtUtc = completed };

    [Fact]
    public async Task Counts_statistics_from_the_stored_results_of_a_period()
    {
        var repository = new PdfGenerationResultRepository(Db, Config);
        var now = DateTime.UtcNow;
        await repository.CreateAsync(Job(PdfGenerationStatus.Completed, now.AddMinutes(-5), 100, 1000));
        await repository.CreateAsync(Job(PdfGenerationStatus.Completed, now.AddMinutes(-4), 300, 3000));
        await repository.CreateAsync(Job(PdfGenerationStatus.Failed, now.AddMinutes(-3), 999, 5));
        await repository.CreateAsync(Job(PdfGenerationStatus.DeadLettered, now.AddMinutes(-2)));
        await repository.CreateAsync(Job(PdfGenerationStatus.Pending, now.AddMinutes(-1)));
        await repository.CreateAsync(Job(PdfGenerationStatus.Completed, now.AddDays(-2), 5000, 50000));

        // The period is the last hour, so the two-day-old job drops out. That leaves five: two
        // completed, one failed, one dead-lettered and one pending.
        var statistics = await repository.GetStatisticsAsync(now.AddHours(-1), now);
        Assert.Equal((5, 2, 1, 1), (statistics.TotalJobs, statistics.CompletedJobs, statistics.FailedJobs, statistics.DeadLetteredJobs));
        // The average covers completed jobs only, (100 + 300) / 2 = 200, ignoring the failed job's
        // 999. The size total, 1000 + 3000 = 4000, likewise ignores the failed job's 5 bytes.
        Assert.Equal(200, statistics.AverageDurationMs);
        Assert.Equal(4000, statistics.TotalFileSizeBytes);
    }

    [Fact]
    public async Task Tracks_jobs_by_status_merchant_and_correlation_and_cleans_up_completed_ones()
    {
        var repository = new PdfGenerationResultRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var now = DateTime.UtcNow;
        var late = await repository.CreateAsync(Job(PdfGenerationStatus.Processing, now));
        var early = await repository.CreateAsync(Job(PdfGenerationStatus.Pending, now.AddMinutes(-1)));
        var failed = Job(PdfGenerationStatus.Failed, now);
        failed.OwnerMerchantId = merchant;
        await repository.CreateAsync(failed);
        var old = await repository.CreateAsync(Job(PdfGenerationStatus.Completed, now.AddDays(-9), completed: now.AddDays(-9)));
        await repository.CreateAsync(Job(PdfGenerationStatus.Completed, now, completed: now));

        // Pending jobs include the processing one and are ordered by start time, so early comes
        // before late.
        Assert.Equal(new[] { early.Id, late.Id }, (await repository.GetPendingJobsAsync()).Select(r => r.Id));
        Assert.Equal(failed.Id, Assert.Single(await repository.GetFailedJobsAsync(merchant)).Id);
        Assert.Single(await repository.GetByMerchantIdAsync(merchant, PdfGenerationStatus.Failed));
        Assert.Equal(late.Id, (await repository.GetByJobIdAsync(late.JobId))!.Id);
        // The cutoff is one day ago, so only the result completed nine days ago is removed; the
        // one completed now stays, giving a count of 1.
        Assert.Equal(1, await repository.CleanupOldResultsAsync(now.AddDays(-1)));
        Assert.Null(await repository.GetByIdAsync(old.Id));
    }
}
