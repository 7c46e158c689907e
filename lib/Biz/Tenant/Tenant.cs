using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Tenant;

/// <summary>A tenant of the platform, reached at its domain.</summary>
[DbCollection("tenants")]
public class Tenant
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? Domain { get; set; }
}
