namespace TorroZo.Common;

/// <summary>One page of entities, with the count of all that matched when it was asked for.</summary>
public class EntityCollection<T> : List<T>
{
    public int TotalRecordsCount { get; set; }
}
