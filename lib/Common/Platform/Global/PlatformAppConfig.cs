using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;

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
}
