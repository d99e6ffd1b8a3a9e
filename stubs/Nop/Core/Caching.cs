// Stand-in for nopCommerce (not the real framework): cache keys and the static cache manager over IMemoryCache.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

public class CacheKey
{
    public const int DefaultCacheTime = 60;

    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes?.Where(prefix => !string.IsNullOrEmpty(prefix)).ToList() ?? [];
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; }

    /// <summary>Minutes to keep the entry; 0 or less means "do not cache".</summary>
    public int CacheTime { get; set; } = DefaultCacheTime;
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    // Preferred when a bare null/default argument fits both overloads: a null acquire then just means "default when missing".
    [OverloadResolutionPriority(1)]
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
    Task SetAsync<T>(CacheKey key, T data);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task RemoveByPrefixAsync(string prefix);
}

public class MemoryCacheManager(IMemoryCache memoryCache) : IStaticCacheManager
{
    // Keys currently stored, with the prefixes of their CacheKey, so that prefix removal can find them.
    private readonly ConcurrentDictionary<string, List<string>> _keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entities become their Id and entity lists become their ids joined by commas in the given
    /// order, so lists [3, 1] and [1, 3] give different keys. nopCommerce instead hashes the sorted
    /// ids, and it formats a null parameter as "null" where this stub lets string.Format print it
    /// as empty.
    /// </summary>
    private static object FormatParameter(object parameter) => parameter switch
    {
        BaseEntity entity => entity.Id,
        IEnumerable<BaseEntity> entities => string.Join(",", entities.Select(entity => entity.Id)),
        _ => parameter
    };

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var parameters = (cacheKeyParameters ?? []).Select(FormatParameter).ToArray();
        var prefixes = cacheKey.Prefixes.Select(prefix => string.Format(CultureInfo.InvariantCulture, prefix, parameters)).ToArray();
        return new CacheKey(string.Format(CultureInfo.InvariantCulture, cacheKey.Key, parameters), prefixes);
    }

    public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        return Task.FromResult(memoryCache.TryGetValue(key.Key, out var value) && value is T typed ? typed : defaultValue);
    }

    [OverloadResolutionPriority(1)]
    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (memoryCache.TryGetValue(key.Key, out var value) && value is T typed)
            return typed;

        if (acquire == null)
            return default;

        var result = await acquire();
        if (result != null)
            await SetAsync(key, result);

        return result;
    }

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (key.CacheTime <= 0 || data == null)
            return Task.CompletedTask;

        var options = new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(key.CacheTime) };
        options.RegisterPostEvictionCallback((evictedKey, _, reason, _) =>
        {
            if (reason != EvictionReason.Replaced && !memoryCache.TryGetValue(evictedKey, out _))
                _keys.TryRemove((string)evictedKey, out List<string> _);
        });

        memoryCache.Set(key.Key, data, options);
        _keys[key.Key] = key.Prefixes;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key;
        memoryCache.Remove(key);
        _keys.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix)
    {
        foreach (var (key, prefixes) in _keys.ToArray())
        {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                !prefixes.Any(keyPrefix => keyPrefix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                continue;

            memoryCache.Remove(key);
            _keys.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }
}
