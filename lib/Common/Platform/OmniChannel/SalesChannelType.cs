namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>The kind of place a merchant sells through.</summary>
public enum SalesChannelType
{
    OnlineStore,
    Marketplace,
    SocialCommerce,
    PointOfSale,
    Wholesale
}
