// Stand-in for nopCommerce's static cache (nopCommerce is not available here).
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes.ToList();
    }

    public string Key { get; set; }
    public List<string> Prefixes { get; }
    /// <summary>Minutes the entry lives.</summary>
    public int CacheTime { get; set; } = 60;

    /// <summary>
    /// The key objects go into string.Format as they are, so an entity passed here puts its
    /// ToString() into the key; nopCommerce first turns an entity into its Id and a list into a
    /// hash of its ids.
    /// </summary>
    public CacheKey Create(params object[] keyObjects) =>
        new(keyObjects.Length == 0 ? Key : string.Format(Key, keyObjects), Prefixes.ToArray()) { CacheTime = CacheTime };
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] keyObjects);
    Task<T> GetAsync<T>(CacheKey key);
    Task SetAsync<T>(CacheKey key, T data);
    Task RemoveAsync(CacheKey cacheKey, params object[] keyObjects);
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

/// <summary>In-memory cache shared by the whole application.</summary>
public class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, List<string> Prefixes)> _entries = new();

    /// <summary>
    /// The key keeps its own CacheTime (60 minutes unless set); nopCommerce's version sets it to
    /// the configured default cache time instead.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] keyObjects) => cacheKey.Create(keyObjects);

    public Task<T> GetAsync<T>(CacheKey key) =>
        Task.FromResult(_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value ? value : default);

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (data != null && key.CacheTime > 0)
            _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] keyObjects)
    {
        _entries.TryRemove(cacheKey.Create(keyObjects).Key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = prefixParameters.Length == 0 ? prefix : string.Format(prefix, prefixParameters);
        foreach (var pair in _entries.Where(pair => pair.Key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) ||
                     pair.Value.Prefixes.Any(p => p.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))).ToList())
            _entries.TryRemove(pair.Key, out _);
        return Task.CompletedTask;
    }
}
