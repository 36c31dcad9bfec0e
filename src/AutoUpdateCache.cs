/*
 * Wires the self-refreshing cache base to the memcached provider and adds a keyed manager that
 * builds one such cache per key on demand. Each cache gets its own provider built from the node
 * list. The manager keeps the node list and expiry-spread flag so every per-key cache it creates
 * is set up the same way. A process-wide registry hands out one manager per name and type pair.
 */
using System;
using Mirinex.Cache;
namespace Mirinex.Cache.Memcached;


[Serializable]
public class AutoUpdateCache<T> : AutoUpdatebleCache<T> where T : class
{

    /// <summary>
    /// The shorter constructors pass null for the cache key and the parameters object, so all three
    /// reach the base through the full constructor.
    /// </summary>
    public AutoUpdateCache(TimeSpan expiration, Func<object, T> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, null, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    public AutoUpdateCache(TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, string[] nodeIPs, bool randomizeExpiration = true)
        : this(expiration, cacheKey, contentFunc, null, nodeIPs, randomizeExpiration)
    {
    }

    /// <summary>
    /// The provider is created here and handed to the base, so each cache instance owns a separate
    /// provider object.
    /// </summary>
    public AutoUpdateCache(TimeSpan expiration, string cacheKey, Func<object, T> contentFunc, object parameters, string[] nodeIPs, bool randomizeExpiration = true)
    : base(new MemcachedCacheProvider<T>(nodeIPs, randomizeExpiration), expiration, cacheKey, contentFunc, parameters)
    {

    }
}
public class AutoUpdateCacheManager<T, Key> : ManagerBase<T, Key, AutoUpdateCache<T>> where T : class
{
    readonly string[] nodeIPs;
    readonly bool randomizeExpiration;

    public AutoUpdateCacheManager(string keyPrefix, Func<Key, T> func, TimeSpan expiration, string[] nodeIPs, bool randomizeExpiration = true, Func<Key, string> keyValueSelector = null)
    : base(keyPrefix, func, expiration, keyValueSelector)
    {
        this.nodeIPs = nodeIPs;
        this.randomizeExpiration = randomizeExpiration;
    }

    /// <summary>
    /// Builds the cache for one key: its store key is keyPrefix followed by the selector's text for
    /// the key, and the wrapper ignores its object argument and calls contentFunc with the captured
    /// key.
    /// </summary>
    protected override AutoUpdateCache<T> getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, T> contentFunc)
    {
        return new AutoUpdateCache<T>(expiration, keyPrefix + keyValueSelector(key), (o) => { return contentFunc(key); }, nodeIPs, randomizeExpiration);
    }

    /// <summary>
    /// Under the shared lock, the first call for a given name, T and Key creates the manager; later
    /// calls with the same triple return that instance and ignore their own func, expiration, node
    /// and selector arguments.
    /// </summary>
    public static new AutoUpdateCacheManager<T, Key> GetSafeInstance(string instanceName, Func<Key, T> func, TimeSpan expiration, string[] nodeIPs, bool randomizeExpiration = true, Func<Key, string> keyValueSelector = null)
    {

        lock (instancesLock)
        {
            // The registry key joins the name and both type names with '|', so one name used with
            // different T or Key types yields separate managers.
            var key = instanceName + "|" + typeof(T).ToString() + "|" + typeof(Key).ToString();
            if (!instances.ContainsKey(key))
            {
                instances[key] = new AutoUpdateCacheManager<T, Key>(instanceName, func, expiration, nodeIPs, randomizeExpiration, keyValueSelector);
            }
            return (AutoUpdateCacheManager<T, Key>)instances[key];
        }
    }
}
