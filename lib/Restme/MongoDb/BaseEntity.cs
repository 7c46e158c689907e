namespace TorroZo.Restme.MongoDb;

/// <summary>A stored entity: its id is the document's _id.</summary>
public abstract class BaseEntity
{
    public DbObjectId Id { get; set; }
}
