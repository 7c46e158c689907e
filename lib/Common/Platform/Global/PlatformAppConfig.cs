using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.Abstractions;
using TorroZo.Web;

namespace TorroZo.Common.Platform.Global;

/// <summary>The platform's configuration: its database settings and its logger.</summary>
public class PlatformAppConfig(string mongoDbConnectionString, string mongoDbDatabaseName, ILogger? logger = null)
    : IAppConfig
{
    public string MongoDbConnectionString { get; } = mongoDbConnectionString;

    public string MongoDbDatabaseName { get; } = mongoDbDatabaseName;

    public void LogError(Exception exception, string message, params object?[] args)
        => logger?.LogError(exception, message, args);

    public void LogError(string message, Exception exception) => logger?.LogError(exception, message);

    /// <summary>The caches (a TorroZo.Restme.Caching.CacheManager, say); null for none.</summary>
    public ICacheManager? Cache { get; set; }

    /// <summary>The file store (a TorroZo.Web.FileSystemStorageClient, say); null for none.</summary>
    public IStorageClient? Storage { get; set; }
}
