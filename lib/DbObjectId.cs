using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;

namespace TorroZo;

/// <summary>
/// The identifier of a stored document, kept in the database as a BSON ObjectId. The default value
/// is Empty (all zeros).
/// </summary>
[BsonSerializer(typeof(DbObjectIdSerializer))]
public readonly struct DbObjectId : IEquatable<DbObjectId>, IComparable<DbObjectId>
{
    private readonly ObjectId _value;

    public DbObjectId(ObjectId value) => _value = value;

    /// <summary>Parses a 24-digit hex string; throws FormatException when it is not one.</summary>
    public DbObjectId(string id) => _value = ObjectId.Parse(id);

    public static DbObjectId Empty => default;

    public static DbObjectId NewId() => new(ObjectId.GenerateNewId());

    public static bool TryParse(string? value, out DbObjectId id)
    {
        var parsed = ObjectId.TryParse(value, out var objectId);
        id = new DbObjectId(objectId);
        return parsed;
    }

    public ObjectId ToObjectId() => _value;

    public bool IsNullOrEmpty() => _value == ObjectId.Empty;

    public bool IsNotNullOrEmpty() => !IsNullOrEmpty();

    public bool IsEmpty => IsNullOrEmpty();

    public bool Equals(DbObjectId other) => _value == other._value;

    public override bool Equals(object? obj) => obj is DbObjectId other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public int CompareTo(DbObjectId other) => _value.CompareTo(other._value);

    public override string ToString() => _value.ToString();

    public static bool operator ==(DbObjectId left, DbObjectId right) => left.Equals(right);

    public static bool operator !=(DbObjectId left, DbObjectId right) => !left.Equals(right);

    public static explicit operator DbObjectId(string id) => new(id);

    // The id in string form, as a key of a document or of a dictionary.
    public static explicit operator string(DbObjectId id) => id.ToString();
}

public static class DbObjectIdExtensions
{
    public static bool IsNullOrEmpty(this DbObjectId? id) => id == null || id.Value.IsNullOrEmpty();

    public static bool IsNotNullOrEmpty(this DbObjectId? id) => !id.IsNullOrEmpty();
}

/// <summary>Reads and writes a DbObjectId as a BSON ObjectId.</summary>
public class DbObjectIdSerializer : StructSerializerBase<DbObjectId>
{
    public override DbObjectId Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        => new(context.Reader.ReadObjectId());

    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DbObjectId value)
        => context.Writer.WriteObjectId(value.ToObjectId());
}

/// <summary>Maps a DbObjectId in a hand-built document (an aggregation stage) to its ObjectId.</summary>
public class DbObjectIdBsonTypeMapper : ICustomBsonTypeMapper
{
    public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
    {
        bsonValue = value is DbObjectId id ? id.ToObjectId() : BsonNull.Value;
        return value is DbObjectId;
    }
}

/// <summary>Gives a document inserted with an empty DbObjectId a new one, as the server does for ObjectId.</summary>
public class DbObjectIdGenerator : IIdGenerator
{
    public object GenerateId(object container, object document) => DbObjectId.NewId();

    public bool IsEmpty(object id) => id is not DbObjectId value || value.IsNullOrEmpty();
}
