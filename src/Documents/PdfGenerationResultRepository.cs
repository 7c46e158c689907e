/*
 * Stores and queries PDF generation result records in the `DbCentre.PdfGenerationResults`
 * collection. Creates and updates both go through `SaveAsync`, which ensures an Id before calling
 * `ReplaceAsync`. The read methods filter by job, id, correlation, merchant or status and cap list
 * sizes with a limit. Cleanup and statistics first load matching records into memory and then
 * delete them or tally them.
 */
using System.Linq.Expressions;
using TorroZo.Common.Platform.Documents;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Documents;

public class PdfGenerationResultRepository : PlatformDbRepository
{
    public PdfGenerationResultRepository(PlatformDb dbCentre,
        TorroZo.Common.Infrastructure.IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<PdfGenerationResult> CreateAsync(PdfGenerationResult result)
    {
        // Any Id already set by the caller is replaced, so each call gets a fresh identifier.
        result.Id = TorroZo.DbObjectId.NewId();
        return await this.SaveAsync(result);
    }

    private async Task<PdfGenerationResult> SaveAsync(PdfGenerationResult result)
    {
        // This guard matters only for `UpdateAsync`, because `CreateAsync` has already set an Id
        // before it gets here.
        if (result.Id == TorroZo.DbObjectId.Empty)
        {
            result.Id = TorroZo.DbObjectId.NewId();
        }

        await this.DbCentre.PdfGenerationResults.ReplaceAsync(result, true);
        return result;
    }

    public async Task<PdfGenerationResult?> GetByJobIdAsync(string jobId)
    {
        // Returns the first match with no ordering, so if several records share a JobId, which one
        // comes back is not fixed.
        return await this.DbCentre.PdfGenerationResults
            .Where(r => r.JobId == jobId)
            .FirstOrDefaultAsync();
    }

    public async Task<PdfGenerationResult?> GetByIdAsync(TorroZo.DbObjectId resultId)
    {
        return await this.DbCentre.PdfGenerationResults
            .Where(r => r.Id == resultId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Covers both Pending and Processing, oldest `StartedAtUtc` first, so the jobs waiting longest
    /// head the list.
    /// </summary>
    public async Task<List<PdfGenerationResult>> GetPendingJobsAsync(int limit = 100)
    {
        return await this.DbCentre.PdfGenerationResults
            .Where(r => r.Status == PdfGenerationStatus.Pending || r.Status == PdfGenerationStatus.Processing)
            .OrderBy(r => r.StartedAtUtc)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<PdfGenerationResult>> GetFailedJobsAsync(TorroZo.DbObjectId? merchantId = null, int limit = 100)
    {
        var query = this.DbCentre.PdfGenerationResults
            .Where(r => r.Status == PdfGenerationStatus.Failed || r.Status == PdfGenerationStatus.DeadLettered);
        
        // With no merchant given, failed and dead-lettered jobs from every merchant are returned,
        // newest first.
        if (merchantId.HasValue)
        {
            query = query.Where(r => r.OwnerMerchantId == merchantId.Value);
        }
        
        return await query
            .OrderByDescending(r => r.StartedAtUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Has no limit, so every record with this correlation id is loaded.
    /// </summary>
    public async Task<List<PdfGenerationResult>> GetByCorrelationIdAsync(string correlationId)
    {
        return await this.DbCentre.PdfGenerationResults
            .Where(r => r.CorrelationId == correlationId)
            .OrderByDescending(r => r.StartedAtUtc)
            .ToListAsync();
    }

    public async Task<List<PdfGenerationResult>> GetByMerchantIdAsync(TorroZo.DbObjectId merchantId, PdfGenerationStatus? status = null, int limit = 100)
    {
        var query = this.DbCentre.PdfGenerationResults
            .Where(r => r.OwnerMerchantId == merchantId);
        
        // With no status given, all of the merchant's records qualify, up to the limit.
        if (status.HasValue)
        {
            query = query.Where(r => r.Status == status.Value);
        }
        
        return await query
            .OrderByDescending(r => r.StartedAtUtc)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<PdfGenerationResult> UpdateAsync(PdfGenerationResult result)
    {
        return await this.SaveAsync(result);
    }

    public async Task<int> CleanupOldResultsAsync(DateTime olderThanUtc)
    {
        // Only Completed records with a non-null `CompletedAtUtc` before the cutoff qualify, and
        // records in any other status are kept.
        var results = await this.DbCentre.PdfGenerationResults
            .Where(r => r.Status == PdfGenerationStatus.Completed && r.CompletedAtUtc != null && r.CompletedAtUtc < olderThanUtc)
            .ToListAsync();
        
        // Each record is deleted with its own query by Id, so a failure partway leaves the earlier
        // deletions in place.
        foreach (var result in results)
        {
            await this.DbCentre.PdfGenerationResults
                .Where(r => r.Id == result.Id)
                .DeleteAsync();
        }
        
        // The count is of records found, not of confirmed deletions.
        return results.Count;
    }

    public async Task<PdfGenerationStatistics> GetStatisticsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Both ends of the range are inclusive.
        var allResults = await this.DbCentre.PdfGenerationResults
            .Where(r => r.StartedAtUtc >= fromUtc && r.StartedAtUtc <= toUtc)
            .ToListAsync();
        
        var completed = allResults.Where(r => r.Status == PdfGenerationStatus.Completed).ToList();
        
        // With no completed jobs, the average is 0 rather than an exception, and a null
        // `FileSizeBytes` adds 0, so sizes 100, null and 50 total 150.
        return new PdfGenerationStatistics
        {
            TotalJobs = allResults.Count,
            CompletedJobs = completed.Count,
            FailedJobs = allResults.Count(r => r.Status == PdfGenerationStatus.Failed),
            DeadLetteredJobs = allResults.Count(r => r.Status == PdfGenerationStatus.DeadLettered),
            AverageDurationMs = completed.Any() ? completed.Average(r => r.DurationMs) : 0,
            TotalFileSizeBytes = completed.Sum(r => r.FileSizeBytes ?? 0)
        };
    }
}
