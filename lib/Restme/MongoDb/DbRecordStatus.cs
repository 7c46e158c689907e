namespace TorroZo.Restme.MongoDb;

/// <summary>The stored status values that catalog queries filter on, as EntityStatus values.</summary>
public static class DbRecordStatus
{
    public const EntityStatus Active = EntityStatus.Active;
}
