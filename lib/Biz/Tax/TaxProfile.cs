/*
 * A named tax profile kept in "tax_profiles", tied to a tenant id, with a nullable last-update
 * time.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Tax;

/// <summary>A tenant's tax profile.</summary>
[DbCollection("tax_profiles")]
public class TaxProfile
{
    public DbObjectId Id { get; set; }

    public string? TenantId { get; set; }

    public string? Name { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
