using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Settings;

/// <summary>A setting: a value stored under a key, filed under a category.</summary>
[DbCollection("settings")]
public class Setting
{
    public DbObjectId Id { get; set; }

    public string? Key { get; set; }

    public string? Value { get; set; }

    public string? Category { get; set; }
}
