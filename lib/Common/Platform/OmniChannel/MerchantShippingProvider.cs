using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// A merchant's use of one shipping provider: whether it is on, its credentials and how the
/// merchant's services map to the provider's. The Biz repository names its collection
/// "merchant_shipping_providers"; the DbCentre set reaches the same one.
/// </summary>
[DbCollection("merchant_shipping_providers")]
public class MerchantShippingProvider
{
    public DbObjectId Id { get; set; }

    public DbObjectId MerchantId { get; set; }

    public string? MerchantName { get; set; }

    public DbObjectId ShippingProviderId { get; set; }

    public string? ProviderName { get; set; }

    public bool IsActive { get; set; }

    /// <summary>Whether this is the merchant's default provider.</summary>
    public bool IsDefault { get; set; }

    /// <summary>The merchant's priority for this provider; the highest score comes first.</summary>
    public decimal PriorityScore { get; set; }

    public EntityStatus Status { get; set; }

    public Dictionary<string, string> ApiCredentials { get; set; } = new();

    public List<ShippingServiceMapping> ServiceMappings { get; set; } = new();

    public DateTime ActivatedOnUtc { get; set; }

    public DateTime? LastRateRequestUtc { get; set; }
}

/// <summary>One of the merchant's shipping services and the provider's service it is sent as.</summary>
public class ShippingServiceMapping
{
    public string? ServiceName { get; set; }

    public string? ProviderServiceCode { get; set; }
}

public class MerchantShippingProviderCollection : EntityCollection<MerchantShippingProvider>
{
}
