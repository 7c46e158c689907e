namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>A merchant's promotion, redeemed by its code between StartDate and EndDate.</summary>
public class Promotion
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Category { get; set; }

    public bool IsActive { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    /// <summary>How often it may be used in all; null for no limit.</summary>
    public int? MaxUses { get; set; }

    public int CurrentUses { get; set; }

    public int Priority { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
