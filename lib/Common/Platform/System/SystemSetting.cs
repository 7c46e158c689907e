namespace TorroZo.Common.Platform.System;

/// <summary>A platform-wide setting: a value under a unique key, in a category.</summary>
public class SystemSetting
{
    public DbObjectId Id { get; set; }

    public string Key { get; set; } = "";

    public string? Value { get; set; }

    public string? Category { get; set; }

    public string? Description { get; set; }
}
