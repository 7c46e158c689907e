using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Tax;

/// <summary>A tenant's tax rate for a country and a class of goods.</summary>
[DbCollection("tax_rates")]
public class TaxRate
{
    public DbObjectId Id { get; set; }

    public string? TenantId { get; set; }

    public string? CountryCode { get; set; }

    public TaxClass TaxClass { get; set; }

    public decimal Rate { get; set; }

    public bool IsActive { get; set; }
}

public enum TaxClass
{
    Standard,
    Reduced,
    Zero,
    Exempt
}
