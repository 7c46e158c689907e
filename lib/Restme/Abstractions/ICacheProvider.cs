namespace TorroZo.Restme.Abstractions;

/// <summary>The caches a configuration offers, each under a name ("default").</summary>
public interface ICacheManager
{
    /// <summary>The cache registered under the name, or null when there is none of that type.</summary>
    T? GetProvider<T>(string name) where T : class;
}

/// <summary>A cache of values under string keys, each with its own lifetime.</summary>
public interface ICacheProvider
{
    /// <summary>
    /// The value cached under the key; on a miss, the value that findAsync returns. An entry that
    /// holds null or a value of another type is a miss, and so is one that validatorAsync refuses.
    /// autoRenew gives a hit its full lifetime again; forceAutoCache caches a found (non-null)
    /// value that findAsync left uncached, for the provider's default lifetime.
    /// </summary>
    Task<T?> FindmeAsync<T>(string key, bool autoRenew, bool forceAutoCache,
        Func<T, Task<bool>>? validatorAsync, Func<Task<T?>> findAsync);

    /// <summary>
    /// Caches the value under the key for ttlSeconds; with slidingSeconds above zero the entry
    /// also lapses after that many seconds unread. A null value makes the key read as a miss.
    /// </summary>
    Task CachemeAsync<T>(string key, T value, int ttlSeconds, int slidingSeconds = -1);
}
