/*
 * Holds an address record: optional merchant, contact and customer owner ids, its billing or
 * shipping purpose and its creation time.
 */
namespace TorroZo.Common.Platform.Directory;

/// <summary>An address owned by a merchant's contact or customer.</summary>
public class Address
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public DbObjectId? OwnerContactId { get; set; }

    public DbObjectId? OwnerCustomerId { get; set; }

    public AddressPurpose AddressPurpose { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>
/// Billing has value zero, so a new Address whose purpose is never set counts as Billing.
/// </summary>
public enum AddressPurpose
{
    Billing,
    Shipping
}
