/*
 * Stores and queries marketing customer segments in a MongoDB-backed platform database, with most
 * lookups scoped to the owning merchant. Create, update and customer-count changes all pass
 * through SaveAsync, which sets UpdatedOnUtc and writes the whole document with ReplaceAsync.
 * SearchAsync adds optional filters and pages the results. GetDynamicSegmentsNeedingRefreshAsync
 * picks the active dynamic segments whose last refresh is older than their frequency allows.
 */
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Restme.MongoDb;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace TorroZo.Data.Platform.Biz.Marketing;

public class CustomerSegmentRepository : PlatformDbRepository
{
    public CustomerSegmentRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<CustomerSegment?> CreateAsync(CustomerSegment segment, DbObjectId userId)
    {
        // These stamps are set here, before SaveAsync runs, so the Id is never Empty on entry and
        // SaveAsync's own first-save branch is skipped.
        segment.Id = DbObjectId.NewId();
        segment.CreatedOnUtc = DateTime.UtcNow;
        segment.UpdatedOnUtc = DateTime.UtcNow;
        segment.CreatedBy = userId;
        segment.UpdatedBy = userId;

        return await SaveAsync(segment);
    }

    public async Task<CustomerSegment?> GetByIdAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        return await DbCentre.CustomerSegments
            .Where(s => s.Id == segmentId && s.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    private async Task<CustomerSegment?> SaveAsync(CustomerSegment segment)
    {
        // Gives a segment with no Id a new Id and creation time. Any Id that is already set is
        // kept.
        if (segment.Id == DbObjectId.Empty)
        {
            segment.Id = DbObjectId.NewId();
            segment.CreatedOnUtc = DateTime.UtcNow;
        }

        segment.UpdatedOnUtc = DateTime.UtcNow;
        // The whole document is written, so every field of the segment object is persisted, not
        // only the changed ones.
        await DbCentre.CustomerSegments.ReplaceAsync(segment, true);

        return segment;
    }

    public async Task<CustomerSegment?> UpdateAsync(CustomerSegment segment, DbObjectId userId)
    {
        segment.UpdatedOnUtc = DateTime.UtcNow;
        segment.UpdatedBy = userId;
        return await SaveAsync(segment);
    }

    public async Task<bool> DeleteAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        var result = await DbCentre.CustomerSegments
            .Where(s => s.Id == segmentId && s.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // Returns false when no segment matches both the id and the merchant, including when the
        // segment belongs to another merchant.
        return result.DeletedCount > 0;
    }

    public async Task<CustomerSegmentCollection> SearchAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        bool? isDynamic = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        var query = DbCentre.CustomerSegments
            .Where(s => s.OwnerMerchantId == merchantId);

        if (isActive.HasValue)
            query = query.Where(s => s.IsActive == isActive.Value);

        if (isDynamic.HasValue)
            query = query.Where(s => s.IsDynamic == isDynamic.Value);

        // A segment matches if it has at least one of the requested tags. A null or empty list
        // applies no tag filter.
        if (tags != null && tags.Count > 0)
            query = query.Where(s => s.Tags != null && s.Tags.Any(t => tags.Contains(t)));

        return await query
            .OrderByDescending(s => s.CreatedOnUtc)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .FetchAsync<CustomerSegment, CustomerSegmentCollection>(true);
    }

    public async Task<CustomerSegment?> UpdateCustomerCountAsync(DbObjectId segmentId, DbObjectId merchantId, int customerCount)
    {
        // The merchant-scoped lookup makes this return null for a missing segment or one owned by
        // another merchant.
        var segment = await GetByIdAsync(segmentId, merchantId);
        if (segment == null)
            return null;

        segment.CustomerCount = customerCount;
        segment.LastRefreshedOnUtc = DateTime.UtcNow;
        segment.UpdatedOnUtc = DateTime.UtcNow;

        return await SaveAsync(segment);
    }

    public async Task<CustomerSegmentCollection> GetDynamicSegmentsNeedingRefreshAsync(
        DbObjectId merchantId,
        SegmentRefreshFrequency frequency)
    {
        var now = DateTime.UtcNow;
        // For example, a Daily check at 12:00 sets the cutoff to 12:00 the previous day, so a
        // segment last refreshed at 11:00 that day is returned.
        var cutoffTime = frequency switch
        {
            SegmentRefreshFrequency.Hourly => now.AddHours(-1),
            SegmentRefreshFrequency.Daily => now.AddDays(-1),
            SegmentRefreshFrequency.Weekly => now.AddDays(-7),
            _ => now.AddYears(-10) // Manual segments never need refresh
        };

        return await DbCentre.CustomerSegments
            .Where(s => s.OwnerMerchantId == merchantId
                     && s.IsActive
                     && s.IsDynamic
                     && s.RefreshFrequency == frequency
                     && (!s.LastRefreshedOnUtc.HasValue || s.LastRefreshedOnUtc.Value < cutoffTime))
            .FetchAsync<CustomerSegment, CustomerSegmentCollection>(false);
    }

    public async Task<CustomerSegment?> GetByNameAsync(string name, DbObjectId merchantId)
    {
        return await DbCentre.CustomerSegments
            .Where(s => s.Name == name && s.OwnerMerchantId == merchantId)
            .FetchAsync();
    }
}
