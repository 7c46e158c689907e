/*
 * Defines a language record with its status, a query filtering by name keywords, and its
 * collection type.
 */
namespace TorroZo.Common.Platform.Directory;

public class Language
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = "";

    public RecordStatus Status { get; set; }
}

public class LanguageQuery : EntityQuery
{
    public string? NameKeywords { get; set; }
}

public class LanguageCollection : EntityCollection<Language>
{
}
