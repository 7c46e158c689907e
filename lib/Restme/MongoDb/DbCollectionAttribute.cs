namespace TorroZo.Restme.MongoDb;

/// <summary>Names the collection that an entity is stored in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class DbCollectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
