/*
 * The cache core that the memcached caches build on: the provider contracts a store implements,
 * the read-through base caches over them, a self-refreshing variant, and the keyed manager base
 * that builds one cache per key on demand. A cache asks its provider first; on a miss it runs the
 * content function with its parameters, stores the result with the expiry and returns it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mirinex.Log;

namespace Mirinex.Cache;

public interface ICacheProvider<T> where T : class
{
    void Init();
    T Get(string key);
    void Insert(string key, T value, TimeSpan expiration);
    bool Exists(string key);
    void Remove(string key);
}

public interface ICacheProviderAsync<T> where T : class
{
    void Init();
    Task<T> GetAsync(string key);
    Task InsertAsync(string key, T value, TimeSpan expiration);
    Task<bool> ExistsAsync(string key);
    Task RemoveAsync(string key);
}

public class BaseCache<T> where T : class
{
    /// <summary>
    /// Shared by every cache and provider of this T; the providers write their failures here.
    /// </summary>
    public static Logger Logger = Logger.CreateLogger("Mirinex.Cache", null);

    protected readonly ICacheProvider<T> provider;
    protected readonly TimeSpan expiration;
    protected readonly string cacheKey;
    protected readonly Func<object, T> contentFunc;
    protected readonly object parameters;

    /// <summary>
    /// Initializes the provider. A null cacheKey, which the short constructors pass, falls back to
    /// the type name of T.
    /// </summary>
    public BaseCache(ICacheProvider<T> provider, TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, object parameters)
    {
        this.provider = provider;
        this.expiration = expiration;
        this.cacheKey = cacheKey ?? typeof(T).ToString();
        this.contentFunc = contentFunc;
        this.parameters = parameters;
        provider.Init();
    }

    public T Get()
    {
        var value = provider.Get(cacheKey);
        if (value == null)
        {
            value = contentFunc(parameters);
            provider.Insert(cacheKey, value, expiration);
        }
        return value;
    }
}

public class BaseCacheAsync<T> where T : class
{
    protected readonly ICacheProviderAsync<T> provider;
    protected readonly TimeSpan expiration;
    protected readonly string cacheKey;
    protected readonly Func<object, Task<T>> contentFunc;
    protected readonly object parameters;

    /// <summary>
    /// Same rules as BaseCache: the provider is initialized and a null key becomes T's type name.
    /// </summary>
    public BaseCacheAsync(ICacheProviderAsync<T> provider, TimeSpan expiration, string cacheKey, Func<object, Task<T>> contentFunc, object parameters)
    {
        this.provider = provider;
        this.expiration = expiration;
        this.cacheKey = cacheKey ?? typeof(T).ToString();
        this.contentFunc = contentFunc;
        this.parameters = parameters;
        provider.Init();
    }

    public async Task<T> GetAsync()
    {
        var value = await provider.GetAsync(cacheKey);
        if (value == null)
        {
            value = await contentFunc(parameters);
            await provider.InsertAsync(cacheKey, value, expiration);
        }
        return value;
    }
}

/// <summary>
/// Reads like BaseCache, and a timer stores a fresh value every nine tenths of the expiry, before
/// the stored one ends even when the provider has taken 5 % off its expiry. A zero expiry is never
/// refreshed.
/// </summary>
public class AutoUpdatebleCache<T> : BaseCache<T> where T : class
{
    readonly Timer refreshTimer;

    public AutoUpdatebleCache(ICacheProvider<T> provider, TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, object parameters)
        : base(provider, expiration, cacheKey, contentFunc, parameters)
    {
        if (expiration != TimeSpan.Zero) refreshTimer = new Timer(_ => refresh(), null, expiration * 0.9, expiration * 0.9);
    }

    /// <summary>
    /// A content function that throws is logged, and the stored value stays.
    /// </summary>
    void refresh()
    {
        try
        {
            provider.Insert(cacheKey, contentFunc(parameters), expiration);
        }
        catch (Exception ex)
        {
            Logger.Warning(new LogMessage().SetMessage("AutoUpdatebleCache> refresh exception").SetLevel(PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", cacheKey).SetException(ex));
        }
    }
}

/// <summary>
/// Holds one cache per key, built through getNewTCacheInstance on the key's first Get. The static
/// registry serves GetSafeInstance in the derived managers; each closed type has its own.
/// </summary>
public abstract class ManagerBase<T, Key, TCache> where T : class where TCache : BaseCache<T>
{
    protected static readonly object instancesLock = new object();
    protected static readonly Dictionary<string, ManagerBase<T, Key, TCache>> instances = new Dictionary<string, ManagerBase<T, Key, TCache>>();

    protected readonly string keyPrefix;
    protected readonly Func<Key, string> keyValueSelector;
    readonly Func<Key, T> func;
    readonly TimeSpan expiration;
    readonly Dictionary<Key, TCache> caches = new Dictionary<Key, TCache>();

    /// <summary>
    /// A null selector uses the key's ToString().
    /// </summary>
    protected ManagerBase(string keyPrefix, Func<Key, T> func, TimeSpan expiration, Func<Key, string> keyValueSelector)
    {
        this.keyPrefix = keyPrefix;
        this.func = func;
        this.expiration = expiration;
        this.keyValueSelector = keyValueSelector ?? (key => key.ToString());
    }

    protected abstract TCache getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, T> contentFunc);

    public T Get(Key key)
    {
        TCache cache;
        lock (caches)
        {
            if (!caches.TryGetValue(key, out cache)) caches[key] = cache = getNewTCacheInstance(key, expiration, func);
        }
        return cache.Get();
    }
}
