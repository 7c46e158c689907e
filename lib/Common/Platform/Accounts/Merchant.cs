using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Accounts;

/// <summary>A merchant account: the business that owns customers, products and sites.</summary>
[DbCollection("merchants")]
[BsonIgnoreExtraElements] // TorroZo.Biz.Merchants.Merchant keeps fields of its own in the same documents
public class Merchant
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? CompanyName { get; set; }

    public string? Email { get; set; }

    public MerchantType MerchantType { get; set; }

    public MerchantBusinessType? BusinessType { get; set; }

    public string? Industry { get; set; }

    public MerchantTier Tier { get; set; }

    public string? SubscriptionPlan { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>
/// What SearchMerchantsAsync filters on: Search matches name, company name or email ignoring case;
/// the other text fields match a part of their field as written. Sort is a field name
/// ("name", "companyName", "email", "merchantType", "tier", "createdOnUtc", "updatedOnUtc") and
/// "asc" or "desc".
/// </summary>
public class MerchantQuery : EntityQuery
{
    public string? Search { get; set; }

    public string? Name { get; set; }

    public string? CompanyName { get; set; }

    public string? Email { get; set; }

    public MerchantType? MerchantType { get; set; }

    public MerchantBusinessType? BusinessType { get; set; }

    public string? Industry { get; set; }

    public MerchantTier? Tier { get; set; }

    public string? SubscriptionPlan { get; set; }

    public EntityStatus? Status { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public DateTime? UpdatedOnUtcFrom { get; set; }

    public DateTime? UpdatedOnUtcTo { get; set; }
}

public class MerchantCollection : EntityCollection<Merchant>
{
}

public enum MerchantType
{
    Retailer,
    Wholesaler,
    Marketplace,
    ServiceProvider
}

public enum MerchantBusinessType
{
    SoleProprietor,
    Partnership,
    Company,
    NonProfit
}

public enum MerchantTier
{
    Free,
    Basic,
    Professional,
    Enterprise
}
