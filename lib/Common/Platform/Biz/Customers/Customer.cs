using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>A merchant's customer: a person or a business that buys from it.</summary>
[DbCollection("customers")]
public class Customer
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public string? PrimaryEmail { get; set; }

    public string? OfficePhone { get; set; }

    public string? City { get; set; }

    public CustomerBusinessType BusinessType { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    // The customer repository of TorroZo.Data.Platform.Biz.Customers and the indexes
    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Email { get; set; }

    public string? Region { get; set; }
}

public enum CustomerBusinessType
{
    Individual,
    Business,
    Government,
    NonProfit
}
