using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Opens the database named by the configuration and hands out its collections. An entity's
/// collection is the one its [DbCollection] names, else its class name in snake case and plural
/// (Merchant: "merchants", ShippingZone: "shipping_zones").
/// </summary>
public class MongoDbCentre
{
    // One client for each connection string, as the driver advises: a client holds the pool.
    private static readonly ConcurrentDictionary<string, MongoClient> Clients = new();

    private readonly IMongoDatabase _database;

    static MongoDbCentre()
    {
        BsonSerializer.RegisterIdGenerator(typeof(DbObjectId), new DbObjectIdGenerator());
        BsonTypeMapper.RegisterCustomTypeMapper(typeof(DbObjectId), new DbObjectIdBsonTypeMapper());
    }

    public MongoDbCentre(IAppConfig appConfig)
    {
        var client = Clients.GetOrAdd(appConfig.MongoDbConnectionString, connectionString => new MongoClient(connectionString));
        _database = client.GetDatabase(appConfig.MongoDbDatabaseName);
    }

    public IMongoDatabase GetDatabase() => _database;

    public IMongoCollection<T> GetCollection<T>() => GetCollection<T>(CollectionName(typeof(T)));

    public IMongoCollection<T> GetCollection<T>(string name) => _database.GetCollection<T>(name);

    public IMongoCollection<T> GetMongoDbCollection<T>(string collectionName) => GetCollection<T>(collectionName);

    public IMongoQuery<T> GetQuery<T>() => new MongoQuery<T>(GetCollection<T>());

    public static string CollectionName(Type type)
    {
        var attribute = type.GetCustomAttribute<DbCollectionAttribute>()
            // A generic entity (Tag<CustomerGroupData>) is kept where its type argument's [DbCollection] says.
            ?? type.GetGenericArguments().Select(a => a.GetCustomAttribute<DbCollectionAttribute>()).FirstOrDefault(a => a != null);
        if (attribute != null) return attribute.Name;
        var name = Regex.Replace(type.Name.Split('`')[0], "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
        if (Regex.IsMatch(name, "[^aeiou]y$")) return name[..^1] + "ies";
        return Regex.IsMatch(name, "(s|x|ch|sh)$") ? name + "es" : name + "s";
    }
}
