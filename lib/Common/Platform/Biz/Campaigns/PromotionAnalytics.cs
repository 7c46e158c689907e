/*
 * Figures for one promotion, which is named by id, code and title. They count its uses and its
 * distinct customers, and sum the discounts and order values with their averages; MaxUses sits
 * beside TotalUses.
 */
namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>A promotion's uses, discounts and order values, summed from its usages.</summary>
public class PromotionAnalytics
{
    public string PromotionId { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public int TotalUses { get; set; }

    public int? MaxUses { get; set; }

    public int UniqueCustomers { get; set; }

    public decimal TotalDiscountGiven { get; set; }

    public decimal TotalOrderValue { get; set; }

    public decimal AverageDiscountAmount { get; set; }

    public decimal AverageOrderValue { get; set; }
}
