namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's connected account on a social platform.</summary>
public class SocialMediaAccount
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public SocialPlatform Platform { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
