using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Merchants;

/// <summary>
/// A merchant as the merchant repository of this namespace stores it: the same "merchants"
/// documents as TorroZo.Common.Platform.Accounts.Merchant, whose Status is an EntityStatus where
/// this one's is a MerchantStatus. Each class leaves alone the fields that only the other has.
/// </summary>
[DbCollection("merchants")]
[BsonIgnoreExtraElements]
public class Merchant
{
    public DbObjectId Id { get; set; }

    public string? Name { get; set; }

    public string? Email { get; set; }

    public MerchantStatus Status { get; set; }

    public string? Region { get; set; }
}
