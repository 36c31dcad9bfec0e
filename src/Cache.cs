/*
 * Exposes plain and asynchronous caches backed by the memcached providers, plus a keyed manager
 * that builds a plain cache per key. Each cache constructor creates a fresh provider from the node
 * list. It hands that provider to the shared base class together with the expiry, store key,
 * content function and parameters. The manager stores the node list for later per-key caches. It
 * is obtained through a locked registry, so one manager exists per name and type pair.
 */
using System;
using System.Threading.Tasks;
using Mirinex.Cache;

namespace Mirinex.Cache.Memcached;

[Serializable]
public class Cache<T> : BaseCache<T> where T : class
{

    /// <summary>
    /// Passes null for the key and the parameters down to the full constructor; the base receives
    /// them unchanged.
    /// </summary>
    public Cache(TimeSpan expiration, Func<object, T> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, null, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    public Cache(TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, cacheKey, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    public Cache(TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, object parameters, string[] nodeIPs, bool randomizeExpiration = true)
    : base(new MemcachedCacheProvider<T>(nodeIPs, randomizeExpiration), expiration, cacheKey, contentFunc, parameters)
    {

    }
}
[Serializable]
public class CacheAsync<T> : BaseCacheAsync<T> where T : class
{

    /// <summary>
    /// Same chaining as the plain cache, but the content function returns a Task.
    /// </summary>
    public CacheAsync(TimeSpan expiration, Func<object, Task<T>> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, null, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    public CacheAsync(TimeSpan expiration, string cacheKey, Func<object, Task<T>> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, cacheKey, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    /// <summary>
    /// Pairs the Task-returning content function with the provider whose operations return Tasks
    /// rather than the synchronous one.
    /// </summary>
    public CacheAsync(TimeSpan expiration, string cacheKey, Func<object, Task<T>> contentFunc, object parameters, string[] nodeIPs, bool randomizeExpiration = true)
    : base(new MemcachedCacheProviderAsync<T>(nodeIPs, randomizeExpiration), expiration, cacheKey, contentFunc, parameters)
    {

    }
}
/// <summary>
/// Keyed manager for plain caches; unlike the self-refreshing manager it keeps no expiry-spread
/// flag.
/// </summary>
public class Manager<T, Key> : ManagerBase<T, Key, Cache<T>> where T : class
{
    readonly string[] nodeIPs;

    public Manager(string keyPrefix, Func<Key, T> func, TimeSpan expiration, string[] nodeIPs, Func<Key, string> keyValueSelector = null)
    : base(keyPrefix, func, expiration, keyValueSelector)
    {
        this.nodeIPs = nodeIPs;
    }

    /// <summary>
    /// No spread flag is passed, so every per-key cache takes the constructor default and
    /// randomizes its expiry. The lambda drops its object argument and calls contentFunc with the
    /// captured key, and the store key is keyPrefix plus the selector's text for that key.
    /// </summary>
    protected override Cache<T> getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, T> contentFunc)
    {
        return new Cache<T>(expiration, keyPrefix + keyValueSelector(key), (o) => { return contentFunc(key); }, nodeIPs);
    }

    /// <summary>
    /// The first call per name, T and Key wins. Later calls get the same instance regardless of the
    /// func, expiration, nodes or selector they pass.
    /// </summary>
    public static new Manager<T, Key> GetSafeInstance(string instanceName, Func<Key, T> func, TimeSpan expiration, string[] nodeIPs, Func<Key, string> keyValueSelector = null)
    {

        lock (instancesLock)
        {
            // Both type names are part of the key, so reusing an instance name with other types
            // does not return a manager of the wrong type.
            var key = instanceName + "|" + typeof(T).ToString() + "|" + typeof(Key).ToString();
            if (!instances.ContainsKey(key))
            {
                instances[key] = new Manager<T, Key>(instanceName, func, expiration, nodeIPs, keyValueSelector);
            }
            return (Manager<T, Key>)instances[key];
        }
    }
}
