using TorroZo.Restme.Abstractions;
using TorroZo.Web;

namespace TorroZo.Common.Infrastructure;

/// <summary>
/// The settings and services that repositories are built with: where the database is, and where
/// errors are logged.
/// </summary>
public interface IAppConfig
{
    /// <summary>The MongoDB connection string, such as mongodb://127.0.0.1:27017.</summary>
    string MongoDbConnectionString { get; }

    string MongoDbDatabaseName { get; }

    void LogError(Exception exception, string message, params object?[] args);

    void LogError(string message, Exception exception);

    /// <summary>The caches repositories may read through; null when none is set up.</summary>
    ICacheManager? Cache { get; }

    /// <summary>Where file content is stored; null when none is set up.</summary>
    IStorageClient? Storage { get; }
}
