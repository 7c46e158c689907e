namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The social platforms that posts go to and accounts are connected on.</summary>
public enum SocialPlatform
{
    Facebook,
    Instagram,
    LinkedIn,
    X,
    TikTok
}
