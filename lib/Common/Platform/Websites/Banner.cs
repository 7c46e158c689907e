namespace TorroZo.Common.Platform.Websites;

/// <summary>
/// A banner that a merchant's site shows at a placement ("home"...), between optional start and
/// end dates, with counts of how often it was shown and clicked.
/// </summary>
public class Banner
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? Title { get; set; }

    public string? ImageUrl { get; set; }

    public string? LinkUrl { get; set; }

    public string Placement { get; set; } = "home";

    public bool IsActive { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int SortOrder { get; set; }

    public int ImpressionCount { get; set; }

    public int ClickCount { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A banner's counts and its click-through rate in percent.</summary>
public class BannerAnalytics
{
    public string BannerId { get; set; } = "";

    public string? Title { get; set; }

    public string? Placement { get; set; }

    public int ImpressionCount { get; set; }

    public int ClickCount { get; set; }

    public decimal ClickThroughRate { get; set; }
}
