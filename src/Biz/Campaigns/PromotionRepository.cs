/*
 * Stores and queries merchant-scoped promotions and the per-customer usage records kept beside
 * them. Reads and deletes filter on OwnerMerchantId so one merchant cannot reach another's
 * promotions, while IncrementUsageAsync and the usage queries key only on promotion and customer
 * ids. Codes are upper-cased on every write and compared upper-cased on every lookup, which makes
 * them case-insensitive. RecordUsageAsync inserts a usage document and then bumps the promotion's
 * CurrentUses counter, which GetActivePromotionsAsync and GetPromotionAnalyticsAsync both read.
 */
using MongoDB.Bson;
using TorroZo;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Campaigns;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Campaigns;

public class PromotionRepository : PlatformDbRepository
{
    public PromotionRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig) { }

    #region GET

    public async Task<List<Promotion>> GetActivePromotionsAsync(DbObjectId merchantId, int limit = 50)
    {
        // One timestamp is captured so the start and end checks test the same instant.
        var now = DateTime.UtcNow;
        return await DbCentre.Promotions
            .Where(p => p.OwnerMerchantId == merchantId)
            .Where(p => p.IsActive == true)
            .Where(p => p.StartDate <= now)
            .Where(p => p.EndDate >= now)
            .Where(p => !p.MaxUses.HasValue || p.CurrentUses < p.MaxUses.Value)
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.EndDate)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<(List<Promotion> Promotions, int Total)> GetPromotionsByMerchantAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        string? category = null,
        int page = 1,
        int limit = 20)
    {
        var query = DbCentre.Promotions.Where(p => p.OwnerMerchantId == merchantId);
        
        if (isActive.HasValue)
            query = query.Where(p => p.IsActive == isActive.Value);
        
        if (!string.IsNullOrEmpty(category))
            query = query.Where(p => p.Category == category);

        query = query.OrderByDescending(p => p.Priority)
                   .ThenByDescending(p => p.CreatedAt);

        // The count runs on the filtered, unpaged query, so Total covers every match and not just
        // the returned page.
        var total = (int)await query.CountAsync();
        var promotions = await query
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync();

        return (promotions, total);
    }

    public async Task<Promotion?> GetPromotionByCodeAsync(string code, DbObjectId merchantId)
    {
        // The stored code is also upper-cased in the filter, so "summer10" finds "SUMMER10".
        var codeUpper = code.ToUpperInvariant();
        return await DbCentre.Promotions
            .Where(p => p.Code.ToUpper() == codeUpper && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    public async Task<Promotion?> GetPromotionByIdAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        return await DbCentre.Promotions
            .Where(p => p.Id == promotionId && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();
    }

    #endregion

    #region CREATE/UPDATE

    public async Task<Promotion> CreatePromotionAsync(Promotion promotion)
    {
        // A fresh Id and both timestamps are set here, overwriting any values the caller supplied.
        // Code uniqueness is not checked; IsCodeUniqueAsync offers that check separately.
        promotion.Id = DbObjectId.NewId();
        promotion.CreatedAt = DateTime.UtcNow;
        promotion.UpdatedAt = DateTime.UtcNow;
        promotion.Code = promotion.Code.ToUpperInvariant();
        
        await DbCentre.Promotions.ReplaceAsync(promotion, true);
        return promotion;
    }

    public async Task<Promotion> UpdatePromotionAsync(Promotion promotion)
    {
        // Id and CreatedAt are taken from the passed object as they are, so it must hold the
        // existing values.
        promotion.UpdatedAt = DateTime.UtcNow;
        promotion.Code = promotion.Code.ToUpperInvariant();
        
        await DbCentre.Promotions.ReplaceAsync(promotion, false);
        return promotion;
    }

    public async Task<bool> DeletePromotionAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        var result = await DbCentre.Promotions
            .Where(p => p.Id == promotionId && p.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // Returns false when no promotion matches the id for this merchant.
        return result.DeletedCount > 0;
    }

    public async Task<bool> IncrementUsageAsync(DbObjectId promotionId)
    {
        // This filters on the id alone, with no merchant or MaxUses check, so the counter can pass
        // MaxUses.
        var result = await DbCentre.Promotions
            .Where(p => p.Id == promotionId)
            .UpdateAsync(update => update
                .Inc(p => p.CurrentUses, 1)
                .Set(p => p.UpdatedAt, DateTime.UtcNow));
        // False means no document was modified, such as when the id does not exist.
        return result.ModifiedCount > 0;
    }

    #endregion

    #region VALIDATION

    public async Task<bool> IsCodeUniqueAsync(string code, DbObjectId merchantId, DbObjectId? excludePromotionId = null)
    {
        var codeUpper = code.ToUpperInvariant();
        var query = DbCentre.Promotions
            .Where(p => p.Code.ToUpper() == codeUpper && p.OwnerMerchantId == merchantId);

        // Passing the promotion's own id lets an update keep its current code without matching
        // itself.
        if (excludePromotionId.HasValue)
            query = query.Where(p => p.Id != excludePromotionId.Value);

        var existing = await query.FirstOrDefaultAsync();
        return existing == null;
    }

    #endregion

    #region USAGE TRACKING

    public async Task<PromotionUsage> RecordUsageAsync(PromotionUsage usage)
    {
        usage.Id = DbObjectId.NewId();
        usage.UsedAt = DateTime.UtcNow;
        
        // The usage is written before the counter increment, and the two writes are separate
        // calls. The increment's bool result is discarded.
        await DbCentre.PromotionUsages.ReplaceAsync(usage, true);
        
        // Increment promotion usage counter
        await IncrementUsageAsync(usage.PromotionId);
        
        return usage;
    }

    public async Task<int> GetCustomerUsageCountAsync(DbObjectId promotionId, DbObjectId customerId)
    {
        return (int)await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId && u.CustomerId == customerId)
            .CountAsync();
    }

    /// <summary>
    /// Stops at the first match instead of counting, for callers that need only yes or no.
    /// </summary>
    public async Task<bool> HasCustomerUsedPromotionAsync(DbObjectId promotionId, DbObjectId customerId)
    {
        var usage = await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId && u.CustomerId == customerId)
            .FirstOrDefaultAsync();
        return usage != null;
    }

    #endregion

    #region ANALYTICS

    public async Task<PromotionAnalytics> GetPromotionAnalyticsAsync(DbObjectId promotionId, DbObjectId merchantId)
    {
        var promotion = await GetPromotionByIdAsync(promotionId, merchantId);
        // An unknown id and a promotion owned by another merchant both produce this exception.
        if (promotion == null)
            throw new ArgumentException("Promotion not found");

        var usages = await DbCentre.PromotionUsages
            .Where(u => u.PromotionId == promotionId)
            .ToListAsync();

        var totalDiscount = usages.Sum(u => u.DiscountAmount);
        var totalOrderValue = usages.Sum(u => u.OrderTotal);
        // Unique customers come from the usage records, while TotalUses comes from the promotion's
        // CurrentUses counter.
        var uniqueCustomers = usages.Select(u => u.CustomerId).Distinct().Count();

        return new PromotionAnalytics
        {
            PromotionId = promotionId.ToString(),
            Code = promotion.Code,
            Title = promotion.Title,
            TotalUses = promotion.CurrentUses,
            MaxUses = promotion.MaxUses,
            UniqueCustomers = uniqueCustomers,
            TotalDiscountGiven = totalDiscount,
            TotalOrderValue = totalOrderValue,
            AverageDiscountAmount = promotion.CurrentUses > 0 ? totalDiscount / promotion.CurrentUses : 0,
            AverageOrderValue = promotion.CurrentUses > 0 ? totalOrderValue / promotion.CurrentUses : 0
        };
    }

    #endregion
}
