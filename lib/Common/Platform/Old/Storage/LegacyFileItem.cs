namespace TorroZo.Common.Platform.Old.Storage;

/// <summary>A file item of the older platform, known there by a numeric id (LegacyId).</summary>
public class LegacyFileItem
{
    public DbObjectId Id { get; set; }

    public long LegacyId { get; set; }

    public string? Name { get; set; }

    public string? DirectAccessPath { get; set; }
}
