namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The state of a product feed, or of a merchant's link to one.</summary>
public enum ProductFeedStatus
{
    Pending,
    Active,
    Linked,
    Inactive,
    Error
}
