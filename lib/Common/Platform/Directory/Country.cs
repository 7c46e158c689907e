using TorroZo.Common;

namespace TorroZo.Common.Platform.Directory;

public class Country
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    // A manufacturer's origin country is searched by this code.
    public string? TwoLetterIsoCode { get; set; }

    public CommonRecordStatus Status { get; set; }
}

public class CountryQuery : EntityQuery
{
}

public class CountryCollection : EntityCollection<Country>
{
}
