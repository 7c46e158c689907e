using TorroZo.Common.Platform.Directory;

namespace TorroZo.Common.Platform.Biz.Suppliers;

/// <summary>A maker of products; deleted ones stay stored with Status Deleted.</summary>
public class Manufacturer
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    public string FullName { get; set; } = "";

    public string? Description { get; set; }

    public Country? OriginCountry { get; set; }

    public EntityStatus Status { get; set; }
}

public class ManufacturerCollection : EntityCollection<Manufacturer>
{
}
