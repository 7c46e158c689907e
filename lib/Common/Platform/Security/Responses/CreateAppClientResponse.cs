namespace TorroZo.Common.Platform.Security.Responses;

/// <summary>The new app client and its secret, which is shown here once and stored only as a hash.</summary>
public class CreateAppClientResponse
{
    public AppClient AppClient { get; set; } = null!;

    public string ClientSecret { get; set; } = "";
}
