namespace TorroZo.Common.Infrastructure;

/// <summary>Marks a class as one of the platform's services, for the caller's container to find and register.</summary>
public interface IOEliteService
{
}
