using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Search;

/// <summary>
/// One search that a shopper ran in a merchant's store, and whether a result was clicked. Its
/// fields are stored under camelCase names, and the owner merchant's id as a string, as the
/// popular and trending query aggregations of the search repository match and group on them.
/// </summary>
[DbCollection("search_history")]
public class SearchHistory
{
    public DbObjectId Id { get; set; }

    [BsonElement("ownerMerchantId")]
    [BsonSerializer(typeof(DbObjectIdAsStringSerializer))]
    public DbObjectId OwnerMerchantId { get; set; }

    [BsonElement("customerId")]
    public DbObjectId? CustomerId { get; set; }

    [BsonElement("query")]
    public string Query { get; set; } = string.Empty;

    [BsonElement("normalizedQuery")]
    public string? NormalizedQuery { get; set; }

    [BsonElement("searchedOnUtc")]
    public DateTime SearchedOnUtc { get; set; }

    [BsonElement("resultClicked")]
    public bool ResultClicked { get; set; }

    [BsonElement("clickedProductId")]
    public DbObjectId? ClickedProductId { get; set; }
}

/// <summary>Stores a DbObjectId as its 24-digit hex string.</summary>
public class DbObjectIdAsStringSerializer : StructSerializerBase<DbObjectId>
{
    public override DbObjectId Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        => new(context.Reader.ReadString());

    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DbObjectId value)
        => context.Writer.WriteString(value.ToString());
}
