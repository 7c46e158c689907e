namespace TorroZo.Common.Platform.Directory;

/// <summary>A currency, defined by the system or by one merchant.</summary>
public class Currency
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>The ISO 4217 code (USD), by which shipping rates name their currency.</summary>
    public string? ThreeLetterCode { get; set; }

    public RecordStatus Status { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public bool SystemDefined { get; set; }
}

public class CurrencyQuery : EntityQuery
{
    public DbObjectId? MerchantId { get; set; }
}

public class CurrencyCollection : EntityCollection<Currency>
{
}
