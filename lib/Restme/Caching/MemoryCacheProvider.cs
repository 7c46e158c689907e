/*
 * Stores each cached value in an IMemoryCache as an Entry that keeps its own lifetimes, so a
 * renewed hit gets its original absolute and sliding expiry again. CacheManager holds providers by
 * name and starts with one of these under "default".
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme.Caching;

/// <summary>An ICacheProvider over Microsoft.Extensions.Caching.Memory, within one process.</summary>
public class MemoryCacheProvider(IMemoryCache cache, int defaultTtlSeconds = 900) : ICacheProvider
{
    public MemoryCacheProvider() : this(new MemoryCache(new MemoryCacheOptions()))
    {
    }

    private sealed record Entry(object? Value, TimeSpan Ttl, TimeSpan? Sliding);

    public async Task<T?> FindmeAsync<T>(string key, bool autoRenew, bool forceAutoCache,
        Func<T, Task<bool>>? validatorAsync, Func<Task<T?>> findAsync)
    {
        // A hit needs a stored Entry whose Value is a T and, when a validator is given, one the
        // validator accepts. A null Value fails the type test, so a key cached with null reads as
        // a miss.
        if (cache.TryGetValue(key, out Entry? entry) && entry!.Value is T value
            && (validatorAsync == null || await validatorAsync(value)))
        {
            // Setting the same Entry again restarts its absolute lifetime from now, with its Ttl
            // and Sliding unchanged.
            if (autoRenew) Set(key, entry);
            return value;
        }

        var found = await findAsync();
        // Caches the found value only when findAsync did not already store a T under the key, so a
        // lifetime that findAsync set through CachemeAsync is kept. Otherwise the value gets
        // defaultTtlSeconds, which is 900 unless the constructor was given another.
        if (forceAutoCache && found != null && !(cache.TryGetValue(key, out Entry? stored) && stored!.Value is T))
            Set(key, new Entry(found, TimeSpan.FromSeconds(defaultTtlSeconds), null));
        return found;
    }

    public Task CachemeAsync<T>(string key, T value, int ttlSeconds, int slidingSeconds = -1)
    {
        // Zero or a negative slidingSeconds, including the default -1, leaves sliding expiry off.
        // For example, (60, 10) lapses 60 s after the set, or sooner once 10 s pass without a
        // read.
        Set(key, new Entry(value, TimeSpan.FromSeconds(ttlSeconds),
            slidingSeconds > 0 ? TimeSpan.FromSeconds(slidingSeconds) : null));
        return Task.CompletedTask;
    }

    private void Set(string key, Entry entry)
        => cache.Set(key, entry, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = entry.Ttl,
            SlidingExpiration = entry.Sliding
        });
}

/// <summary>Named caches; a new one holds a MemoryCacheProvider under "default".</summary>
public class CacheManager : ICacheManager
{
    private readonly Dictionary<string, object> _providers = new();

    public CacheManager() => Register("default", new MemoryCacheProvider());

    public CacheManager Register(string name, object provider)
    {
        _providers[name] = provider;
        return this;
    }

    public T? GetProvider<T>(string name) where T : class
        => _providers.TryGetValue(name, out var provider) ? provider as T : null;
}
