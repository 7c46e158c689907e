/*
 * A merchant's social post with a Draft, Scheduled, Published or Failed status, aimed at a list of
 * platforms; CampaignId holds a campaign's id as a string.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's post for one or more social platforms.</summary>
public class SocialMediaPost
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public PostStatus Status { get; set; }

    public List<SocialPlatform> Platforms { get; set; } = new();

    public string? CampaignId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum PostStatus
{
    Draft,
    Scheduled,
    Published,
    Failed
}
