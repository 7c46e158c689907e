namespace TorroZo.Common.Platform.Old.Accounts;

/// <summary>A user account of the earlier platform, found by email or user name.</summary>
public class LegacyUser
{
    public DbObjectId Id { get; set; }

    public string? Email { get; set; }

    public string? Username { get; set; }
}
