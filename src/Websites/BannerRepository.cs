/*
 * Stores and queries merchant banners held in DbCentre.Banners, scoping reads, deletes and field
 * updates to the owning merchant id. Display reads pick active banners whose date window covers
 * the current time, while management reads page through a merchant's banners with optional
 * filters. Create and update stamp UTC times before writing the whole banner. Impression and click
 * counters are raised by banner id alone, and analytics derives a click-through rate from them.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

namespace TorroZo.Data.Platform.Websites;

public class BannerRepository : PlatformDbRepository
{
    public BannerRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// A missing StartDate or EndDate counts as an open bound. Results are ordered by SortOrder
    /// ascending, with newer banners first on ties, and capped at limit.
    /// </summary>
    public async Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId, string placement = "home", int limit = 10)
    {
        var now = DateTime.UtcNow;
        return await DbCentre.Banners
            .Where(b => b.OwnerMerchantId == merchantId &&
                        b.Placement == placement &&
                        b.IsActive == true &&
                        (!b.StartDate.HasValue || b.StartDate <= now) &&
                        (!b.EndDate.HasValue || b.EndDate >= now))
            .OrderBy(b => b.SortOrder)
            .ThenByDescending(b => b.CreatedOnUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// A null or empty placement and a null isActive add no filter.
    /// </summary>
    public async Task<(List<Banner> banners, int total)> GetBannersByMerchantAsync(
        DbObjectId merchantId, string? placement = null, bool? isActive = null, int page = 1, int limit = 20)
    {
        var query = DbCentre.Banners.Where(b => b.OwnerMerchantId == merchantId);
        if (!string.IsNullOrEmpty(placement))
            query = query.Where(b => b.Placement == placement);
        if (isActive.HasValue)
            query = query.Where(b => b.IsActive == isActive.Value);

        query = query.OrderBy(b => b.SortOrder).ThenByDescending(b => b.CreatedOnUtc);
        // Total is counted before paging, so it can exceed the returned list.
        var total = (int)await query.CountAsync();
        // Page is 1-based: page 3 with limit 20 skips 40 and takes up to 20.
        var banners = await query.Skip((page - 1) * limit).Take(limit).ToListAsync();
        return (banners, total);
    }

    public async Task<Banner?> GetBannerByIdAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        return await DbCentre.Banners
            .Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Any incoming Id is overwritten with a fresh one, and both timestamps are set to the current
    /// time. ReplaceAsync gets true here and false in UpdateBannerAsync.
    /// </summary>
    public async Task<Banner> CreateBannerAsync(Banner banner)
    {
        banner.Id = DbObjectId.NewId();
        banner.CreatedOnUtc = DateTime.UtcNow;
        banner.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.Banners.ReplaceAsync(banner, true);
        return banner;
    }

    /// <summary>
    /// No merchant check: the caller's banner is written as given. Only UpdatedOnUtc is refreshed,
    /// so CreatedOnUtc is whatever the object carries.
    /// </summary>
    public async Task<Banner> UpdateBannerAsync(Banner banner)
    {
        banner.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.Banners.ReplaceAsync(banner, false);
        return banner;
    }

    /// <summary>
    /// Returns true only when a banner with this id owned by this merchant was removed.
    /// </summary>
    public async Task<bool> DeleteBannerAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        var result = await DbCentre.Banners
            .Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .DeleteAsync();
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Matches by id only, with no merchant check. Returns false when no document was modified,
    /// such as for an unknown id.
    /// </summary>
    public async Task<bool> TrackImpressionAsync(DbObjectId bannerId)
    {
        var result = await DbCentre.Banners
            .Where(b => b.Id == bannerId)
            .IncrementAsync(b => b.ImpressionCount, 1);
        return result.ModifiedCount > 0;
    }

    public async Task<bool> TrackClickAsync(DbObjectId bannerId)
    {
        var result = await DbCentre.Banners
            .Where(b => b.Id == bannerId)
            .IncrementAsync(b => b.ClickCount, 1);
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Casting to decimal before dividing avoids integer division. For example, 5 clicks over 200
    /// impressions gives 2.5. Zero impressions yields 0 rather than dividing by zero.
    /// </summary>
    public async Task<BannerAnalytics?> GetBannerAnalyticsAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        var banner = await GetBannerByIdAsync(bannerId, merchantId);
        if (banner == null) return null;

        return new BannerAnalytics
        {
            BannerId = bannerId.ToString(),
            Title = banner.Title,
            Placement = banner.Placement,
            ImpressionCount = banner.ImpressionCount,
            ClickCount = banner.ClickCount,
            ClickThroughRate = banner.ImpressionCount > 0
                ? (decimal)banner.ClickCount / banner.ImpressionCount * 100
                : 0m
        };
    }

    public async Task<bool> UpdateSortOrderAsync(DbObjectId bannerId, DbObjectId merchantId, int sortOrder)
    {
        var result = await DbCentre.Banners
            .Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .UpdateAsync(update => update
                .Set(b => b.SortOrder, sortOrder)
                .Set(b => b.UpdatedOnUtc, DateTime.UtcNow));
        return result.ModifiedCount > 0;
    }

    /// <summary>
    /// Sets the given value rather than flipping the current one.
    /// </summary>
    public async Task<bool> ToggleActiveStatusAsync(DbObjectId bannerId, DbObjectId merchantId, bool isActive)
    {
        var result = await DbCentre.Banners
            .Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
            .UpdateAsync(update => update
                .Set(b => b.IsActive, isActive)
                .Set(b => b.UpdatedOnUtc, DateTime.UtcNow));
        return result.ModifiedCount > 0;
    }
}
