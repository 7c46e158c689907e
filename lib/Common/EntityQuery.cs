namespace TorroZo.Common;

/// <summary>
/// The paging and sorting that list queries share. PageIndex counts from zero; Sort is a field
/// name followed by "asc" or "desc", such as "name asc".
/// </summary>
public class EntityQuery
{
    public string? Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
