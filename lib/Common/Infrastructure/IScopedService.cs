namespace TorroZo.Common.Infrastructure;

/// <summary>Marks a class that the caller's container registers with one instance per scope (request).</summary>
public interface IScopedService
{
}
