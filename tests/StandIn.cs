using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform;

namespace TorroZo.Data.Platform.Tests;

/// <summary>
/// Starts the MongoDB stand-in (stubs/mongod.py) on a free loopback port for the test run, and
/// hands each test class a PlatformDb over a database of its own.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public string ConnectionString { get; }

    public StandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "mongod.py")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/mongod.py not found");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{Path.Combine(root, "stubs", "mongod.py")} {port}")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        var line = _process.StandardOutput.ReadLine();
        if (line == null || !line.StartsWith("listening"))
            throw new InvalidOperationException("the MongoDB stand-in did not start");
        ConnectionString = $"mongodb://127.0.0.1:{port}/?directConnection=true";
    }

    public PlatformAppConfig NewConfig() => new(ConnectionString, "test_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("db")]
public class DbCollection : ICollectionFixture<StandIn>
{
}

/// <summary>A test class over a fresh database: xunit makes one instance for each test.</summary>
[Collection("db")]
public abstract class DbTest
{
    protected DbTest(StandIn standIn)
    {
        Config = standIn.NewConfig();
        Db = new PlatformDb(Config);
    }

    protected PlatformAppConfig Config { get; }

    protected PlatformDb Db { get; }
}
