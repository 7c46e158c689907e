namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The platform a product feed goes to; also a sales channel's marketplace platform.</summary>
public enum ProductFeedType
{
    AdModeler,
    SquaredUp,
    Connexity
}
