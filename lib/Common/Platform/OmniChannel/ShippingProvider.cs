using TorroZo.Common.Platform.Directory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// A shipping carrier that merchants can use: what it supports, where it ships, what it costs and
/// how its API is reached. The Biz repository names its collection "shipping_providers"; the
/// DbCentre set reaches the same one.
/// </summary>
[DbCollection("shipping_providers")]
public class ShippingProvider
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public ShippingProviderType ProviderType { get; set; }

    public bool IsActive { get; set; }

    public EntityStatus Status { get; set; }

    /// <summary>Country codes the provider ships to.</summary>
    public List<string> SupportedCountries { get; set; } = new();

    public ShippingProviderCapabilities Capabilities { get; set; } = new();

    public ShippingProviderCostStructure CostStructure { get; set; } = new();

    public ShippingProviderApiConfig ApiConfig { get; set; } = new();

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public enum ShippingProviderType
{
    Carrier,
    Aggregator,
    LocalCourier,
    Freight,
    Custom
}

/// <summary>The services a provider offers.</summary>
public class ShippingProviderCapabilities
{
    public bool SupportsRateCalculation { get; set; }

    public bool SupportsTracking { get; set; }

    public bool SupportsInsurance { get; set; }

    public bool SupportsSignatureConfirmation { get; set; }
}

/// <summary>What a shipment with the provider costs, in Currency.</summary>
public class ShippingProviderCostStructure
{
    public decimal BaseRate { get; set; }

    public decimal PerShipmentFee { get; set; }

    public decimal FuelSurchargePercentage { get; set; }

    public Currency Currency { get; set; } = new();
}

/// <summary>How the provider's API is reached: the credentials it asks for, by name.</summary>
public class ShippingProviderApiConfig
{
    public List<string> RequiredCredentials { get; set; } = new();
}

public class ShippingProviderCollection : EntityCollection<ShippingProvider>
{
}
