using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo;

/// <summary>
/// Lets a repository chain updates (update.Set(...).Set(...)) without importing MongoDB.Driver; in
/// namespace TorroZo, so files that do import it find these first and meet no ambiguity.
/// </summary>
public static class MongoUpdateExtensions
{
    public static UpdateDefinition<T> Set<T, TField>(this UpdateDefinition<T> update, Expression<Func<T, TField>> field, TField value)
        => UpdateDefinitionExtensions.Set(update, field, value);

    public static UpdateDefinition<T> Inc<T, TField>(this UpdateDefinition<T> update, Expression<Func<T, TField>> field, TField value)
        => UpdateDefinitionExtensions.Inc(update, field, value);
}
