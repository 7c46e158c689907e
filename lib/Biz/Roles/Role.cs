using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Roles;

/// <summary>A named role; Region holds the id of the tenant it belongs to.</summary>
[DbCollection("roles")]
public class Role
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Region { get; set; }
}
