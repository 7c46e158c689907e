using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Users;

/// <summary>A user who signs in with a username or an email.</summary>
[DbCollection("users")]
public class User
{
    public DbObjectId Id { get; set; }

    public string? Username { get; set; }

    public string? Email { get; set; }
}
