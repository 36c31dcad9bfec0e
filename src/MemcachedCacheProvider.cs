/*
 * Stores cache entries in memcached through EnyimMemcachedCore, using a synchronous and an
 * asynchronous provider that share one connection table. Each provider turns its sorted node list
 * into a connection key. Init reuses the client stored under that key or builds one, so providers
 * with the same nodes in any order share a client, and the last of them to be disposed frees it.
 * Values are written as JSON text, keys are reduced to a bounded normalized form, and expiry gets
 * a spread of up to five percent either way.
 * Store failures are logged and turned into default results instead of exceptions.
 */
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Mirinex.Log;
using Mirinex.Cache;
using Enyim.Caching.Memcached;
using System.Linq;
using System.Text.Json;

namespace Mirinex.Cache.Memcached;

public static class HazelcastCacheProviderConnections
{
    internal static object _lockconnections = new object();
    /// <summary>
    /// Process-wide client table keyed by the joined, sorted node list. Both provider classes use
    /// it, so a sync and an async provider on the same nodes also share one client.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, MemcachedClient> connections = new ConcurrentDictionary<string, MemcachedClient>();
    /// <summary>
    /// How many initialized, undisposed providers hold the client under each connection key.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, int> users = new ConcurrentDictionary<string, int>();
}

/// <summary>
/// One instance per cache: it holds its own node list and spread flag but borrows its client from
/// the shared table once Init has run.
/// </summary>
public class MemcachedCacheProvider<T> : ICacheProvider<T>, IDisposable where T : class
{
    MemcachedClient? client = null;

    string[] nodeIPs;

    readonly string connectionKey;

    public static Logger Logger = Logger.CreateLogger("Mirinex.CacheAsync.V20.Hazelcast", null);

    /// <summary>
    /// Sentinel text stored for a null object; Deserialize maps it straight back to default without
    /// parsing.
    /// </summary>
    const string nullString = "/*null*/";
    static Random Rnd = new Random(39475);

    bool disposedValue;
    bool randomizeExpiration = true;

    /// <summary>
    /// When reading, JSON names match members regardless of case and public fields are filled as
    /// well as properties. Serialize writes with the same options, so public fields are stored.
    /// </summary>
    internal static JsonSerializerOptions jSerOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
    };

    /// <summary>
    /// Rejects a null or an empty node list. The connection key joins the sorted nodes with '|', so
    /// ["b","a"] and ["a","b"] both give "a|b" and map to the same shared client.
    /// </summary>
    public MemcachedCacheProvider(string[] nodeIPs, bool randomizeExpiration = true)
    {
        if (nodeIPs == null) throw new ArgumentNullException(nameof(nodeIPs), "You have to input at least on node IP address");
        if (nodeIPs != null && nodeIPs.Length == 0) throw new ArgumentOutOfRangeException(nameof(nodeIPs), "You have to input at least on node IP address");
        this.nodeIPs = nodeIPs;
        this.randomizeExpiration = randomizeExpiration;
        this.connectionKey = string.Join('|', this.nodeIPs.OrderBy(o => o));
    }
    /// <summary>
    /// Builds a new service container on every call and returns its memcached client, or null if
    /// the resolved client is not a MemcachedClient. A node "cachehost:1234" becomes host cachehost
    /// on port 1234, and a node without ':' gets port 5701. A non-numeric port makes
    /// Convert.ToInt32 throw out of this method.
    /// </summary>
    protected virtual MemcachedClient GetClient(MemcachedProtocol protocol = MemcachedProtocol.Binary, bool useBinaryFormatterTranscoder = false)
    {

        ServiceProvider serviceProvider = new ServiceCollection()
                                    .AddEnyimMemcached(options =>
                                    {
                                        foreach (string node in nodeIPs)
                                        {
                                            if (node.Contains(':'))
                                            {
                                                var nodeparts = node.Split(':');
                                                options.AddServer(nodeparts[0], Convert.ToInt32(nodeparts[1]));
                                            }
                                            else
                                                options.AddServer(node, 5701);
                                        }
                                        options.Protocol = protocol;
                                        // The client is configured by transcoder name; what
                                        // reaches it is always the JSON string built by Serialize.
                                        options.Transcoder = "MessagePackTranscoder";

                                    })
                                    .AddLogging(builder => builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning))
                                    .BuildServiceProvider();
        return serviceProvider.GetService<IMemcachedClient>() as MemcachedClient;
    }

    /// <summary>
    /// Must run before Get, Insert, Exists or Remove. Until then client is null, and each of those
    /// fails into its catch. A null result from GetClient is not stored, so the next Init tries
    /// again. Once a provider holds a client, a repeated Init keeps it. The lock makes providers
    /// that start together share one client.
    /// </summary>
    public void Init()
    {
        lock (HazelcastCacheProviderConnections._lockconnections)
        {
            if (client != null) return;
            if (!HazelcastCacheProviderConnections.connections.TryGetValue(connectionKey, out client))
            {
                client = GetClient(Enyim.Caching.Memcached.MemcachedProtocol.Binary, false);
                if (client != null) HazelcastCacheProviderConnections.connections.TryAdd(connectionKey, client);
            }
            if (client != null) HazelcastCacheProviderConnections.users.AddOrUpdate(connectionKey, 1, (_, count) => count + 1);
        }
    }

    /// <summary>
    /// Null or empty keys throw. Keys over 1024 UTF-8 bytes are replaced by their Base64 hash
    /// without normalization, so 600 two-byte characters (1200 bytes) are hashed even though the
    /// string is only 600 chars long. Shorter keys go through NormalizeToPureTextLower with the
    /// identifier pattern and "_" as the replacement.
    /// </summary>
    string fixKey(string key)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
        if (System.Text.Encoding.UTF8.GetByteCount(key) > 1024) return Mirinex.Crypto.Hash.ComputeHashToBase64(key);
        return Mirinex.TextUtil.NormalizeToPureTextLower(key, Mirinex.TextUtil.DefaultAllowedCharsRegexForNormalizatedIdentifier, "_");
    }

    /// <summary>
    /// Every error is caught, logged and dropped, including the ArgumentNullException that fixKey
    /// raises for an empty key, so Remove never throws.
    /// </summary>
    public void Remove(string key)
    {
        try
        {
            client.Remove(fixKey(key));
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> remove exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
        }
    }

    /// <summary>
    /// Null becomes the sentinel text; otherwise jSerOptions are used. A serializer failure is
    /// logged and yields null.
    /// </summary>
    protected virtual string Serialize<T2>(T2 obj)
    {
        try
        {
            if (obj == null) return nullString;
            return System.Text.Json.JsonSerializer.Serialize(obj, jSerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error("error serialization ", ex);
            return null;
        }

    }

    /// <summary>
    /// The sentinel and any parse failure both yield default(T2), so callers see a stored null, a
    /// corrupt entry and a type mismatch the same way.
    /// </summary>
    protected virtual T2 Deserialize<T2>(string textdata)
    {
        try
        {
            if (textdata == nullString) return default(T2);
            return JsonSerializer.Deserialize<T2>(textdata, jSerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error("V20.FillCacheProvider deserialize error. " + typeof(T2).ToString() + " : " + ex?.ToString());
            return default(T2);
        }
    }

    /// <summary>
    /// Zero expiry skips the spread and is stored as 4 × 365 = 1460 days. Any other value is spread
    /// before it is sent.
    /// </summary>
    public void Insert(string key, T value, TimeSpan expiration)
    {
        // Delay is a tenth of the expiry in seconds, and the offset lies between -delay/2 and
        // +delay/2. For 600 s the delay is 60, so the stored expiry falls between 570 and 630 s,
        // which keeps entries written together from expiring at once.
        if (randomizeExpiration && expiration != TimeSpan.Zero)
        {
            var delay = expiration.TotalSeconds * 0.1;
            double offset;
            lock (Rnd) offset = delay / 2 - Rnd.NextDouble() * delay;
            expiration = expiration.Add(TimeSpan.FromSeconds(offset));
        }
        // A null value is logged and never written, so Insert itself never stores the sentinel.
        if (value != null)
        {
            try
            {
                if (expiration == TimeSpan.Zero)
                    client.Set(fixKey(key), Serialize(value), TimeSpan.FromDays(365 * 4));
                else
                    client.Set(fixKey(key), Serialize(value), expiration);
            }
            catch (Exception ex)
            {
                BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> Insert exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            }
        }
        else { BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> null value").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key)); }
    }

    /// <summary>
    /// True whenever TryGet finds the key, whatever the stored content is. Errors, including one
    /// for an empty key, are logged and reported as false.
    /// </summary>
    public bool Exists(string key)
    {
        try
        {
            return client.TryGet(fixKey(key), out _);
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> Exist exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            return false;
        }
    }

    /// <summary>
    /// A miss and any error both return default. A hit casts the stored object to string before
    /// parsing, so an entry that is not a string lands in the catch and is logged.
    /// </summary>
    public T Get(string key)
    {
        try
        {
            if (client.TryGet(fixKey(key), out var value))
            {
                return Deserialize<T>((string)value);
            }
            else return default(T);
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> get exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            return default(T);
        }
    }

    /// <summary>
    /// Only the last initialized provider holding the shared client takes it out of the table and
    /// disposes it; the others leave it to the providers still using it. After that, a later Init
    /// for the same nodes builds a new client. disposedValue is set only on the disposing path, so
    /// repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                lock (HazelcastCacheProviderConnections._lockconnections)
                {
                    if (client != null && --HazelcastCacheProviderConnections.users[connectionKey] == 0 && HazelcastCacheProviderConnections.connections.TryRemove(connectionKey, out _))
                    {
                        client?.Dispose();
                    }
                }

                disposedValue = true;
            }
        }
    }

    public void Dispose()
    {
        // Nezměňte tento kód. Umístěte kód pro vyčištění do metody Dispose(bool disposing) výše.
        Dispose(disposing: true);
    }

}
/// <summary>
/// Task-returning twin of the synchronous provider. It uses the same connection table, so both
/// kinds share a client when their node sets match.
/// </summary>
public class MemcachedCacheProviderAsync<T> : ICacheProviderAsync<T>, IDisposable where T : class
{
    MemcachedClient? client = null;

    string[] nodeIPs;

    readonly string connectionKey;

    /// <summary>
    /// Same logger name as the synchronous provider, so both write under one category.
    /// </summary>
    public static Logger Logger = Logger.CreateLogger("Mirinex.CacheAsync.V20.Hazelcast", null);

    const string nullString = "/*null*/";
    static Random Rnd = new Random(39475);

    bool disposedValue;
    bool randomizeExpiration = true;

    internal static JsonSerializerOptions jSerOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
    };

    /// <summary>
    /// Same validation and connection-key rule as the synchronous constructor: null or empty lists
    /// fail, and the order of nodes does not matter.
    /// </summary>
    public MemcachedCacheProviderAsync(string[] nodeIPs, bool randomizeExpiration = true)
    {
        if (nodeIPs == null) throw new ArgumentNullException(nameof(nodeIPs), "You have to input at least on node IP address");
        if (nodeIPs != null && nodeIPs.Length == 0) throw new ArgumentOutOfRangeException(nameof(nodeIPs), "You have to input at least on node IP address");
        this.nodeIPs = nodeIPs;
        this.randomizeExpiration = randomizeExpiration;
        this.connectionKey = string.Join('|', this.nodeIPs.OrderBy(o => o));
    }

    /// <summary>
    /// Same client setup as the synchronous provider: a new service container per call, and port
    /// 5701 for a node with no ':'.
    /// </summary>
    protected virtual MemcachedClient GetClient(MemcachedProtocol protocol = MemcachedProtocol.Binary, bool useBinaryFormatterTranscoder = false)
    {
        ServiceProvider serviceProvider = new ServiceCollection()
                                    .AddEnyimMemcached(options =>
                                    {
                                        foreach (string node in nodeIPs)
                                        {
                                            if (node.Contains(':'))
                                            {
                                                var nodeparts = node.Split(':');
                                                options.AddServer(nodeparts[0], Convert.ToInt32(nodeparts[1]));
                                            }
                                            else
                                                options.AddServer(node, 5701);
                                        }
                                        options.Protocol = protocol;
                                        options.Transcoder = "MessagePackTranscoder";
                                    })
                                    .AddLogging(builder => builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning))
                                    .BuildServiceProvider();
        return serviceProvider.GetService<IMemcachedClient>() as MemcachedClient;
    }
    /// <summary>
    /// Must run before any async operation; until then client is null and each call fails into its
    /// catch and returns its default.
    /// </summary>
    public void Init()
    {
        lock (HazelcastCacheProviderConnections._lockconnections)
        {
            if (client != null) return;
            if (!HazelcastCacheProviderConnections.connections.TryGetValue(connectionKey, out client))
            {
                client = GetClient(Enyim.Caching.Memcached.MemcachedProtocol.Binary, false);
                if (client != null) HazelcastCacheProviderConnections.connections.TryAdd(connectionKey, client);
            }
            if (client != null) HazelcastCacheProviderConnections.users.AddOrUpdate(connectionKey, 1, (_, count) => count + 1);
        }
    }
    /// <summary>
    /// Same key rule: keys over 1024 UTF-8 bytes are hashed to Base64, shorter ones are normalized,
    /// and null or empty keys throw inside the callers' try blocks.
    /// </summary>
    string fixKey(string key)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
        if (System.Text.Encoding.UTF8.GetByteCount(key) > 1024) return Mirinex.Crypto.Hash.ComputeHashToBase64(key);
        return Mirinex.TextUtil.NormalizeToPureTextLower(key, Mirinex.TextUtil.DefaultAllowedCharsRegexForNormalizatedIdentifier, "_");
    }

    /// <summary>
    /// As in the synchronous Remove, failures are logged before being dropped, and the task still
    /// completes without an exception.
    /// </summary>
    public async Task RemoveAsync(string key)
    {
        try
        {
            await client.RemoveAsync(fixKey(key));
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> remove exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));

        }
    }
    protected virtual string Serialize<T2>(T2 obj)
    {
        try
        {
            if (obj == null) return nullString;
            return System.Text.Json.JsonSerializer.Serialize(obj, jSerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error("error serialization ", ex);
            return null;
        }

    }

    /// <summary>
    /// The sentinel or a parse error gives default(T2); the error text includes the target type
    /// name.
    /// </summary>
    protected virtual T2 Deserialize<T2>(string textdata)
    {
        try
        {
            if (textdata == nullString) return default(T2);
            return JsonSerializer.Deserialize<T2>(textdata, jSerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error("V20.FillCacheProvider deserialize error. " + typeof(T2).ToString() + " : " + ex?.ToString());
            return default(T2);
        }
    }

    /// <summary>
    /// Same spread as Insert: an expiry of 120 s gives a delay of 12 and a stored value between 114
    /// and 126 s. Zero skips the spread and is sent as 1460 days.
    /// </summary>
    public async Task InsertAsync(string key, T value, TimeSpan expiration)
    {
        if (randomizeExpiration && expiration != TimeSpan.Zero)
        {
            var delay = expiration.TotalSeconds * 0.1;
            double offset;
            lock (Rnd) offset = delay / 2 - Rnd.NextDouble() * delay;
            expiration = expiration.Add(TimeSpan.FromSeconds(offset));
        }
        // Null values are logged and skipped, matching the synchronous Insert.
        if (value != null)
        {
            try
            {
                if (expiration == TimeSpan.Zero)
                    await client.SetAsync(fixKey(key), Serialize(value), TimeSpan.FromDays(365 * 4));
                else
                    await client.SetAsync(fixKey(key), Serialize(value), expiration);
            }
            catch (Exception ex)
            {
                BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> insert exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            }
        }
        else { BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> null value").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key)); }
    }

    /// <summary>
    /// A key counts as present only when the response reports success and carries a value. The full
    /// value is fetched just to test presence.
    /// </summary>
    public async Task<bool> ExistsAsync(string key)
    {
        try
        {
            var response = await client.GetAsync(fixKey(key));
            return (response.Success == true && response.HasValue == true);
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> exists exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            return false;
        }
    }

    /// <summary>
    /// Returns null on a miss or a failed response. A hit is cast to string and parsed; the
    /// sentinel or a parse error gives default.
    /// </summary>
    public async Task<T> GetAsync(string key)
    {
        try
        {
            var response = await client.GetAsync(fixKey(key));
            if (response.Success == false || response.HasValue == false)
            {
                return null;
            }
            return Deserialize<T>((string)response.Value);
        }
        catch (Exception ex)
        {
            BaseCache<T>.Logger.Warning(new Mirinex.Log.LogMessage().SetMessage("HazelcastCacheProvider> get exception").SetLevel(Mirinex.Log.PriorityLevel.Critical).SetCustomKeyValue("objectType", typeof(T).ToString()).SetCustomKeyValue("cache key", key).SetException(ex));
            return default(T);
        }
    }

    /// <summary>
    /// Same shared-table rule as the synchronous Dispose: only the last provider holding the client
    /// disposes it, and the flag makes later calls no-ops.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                lock (HazelcastCacheProviderConnections._lockconnections)
                {
                    if (client != null && --HazelcastCacheProviderConnections.users[connectionKey] == 0 && HazelcastCacheProviderConnections.connections.TryRemove(connectionKey, out _))
                    {
                        client?.Dispose();
                    }
                }
                disposedValue = true;
            }
        }
    }

    public void Dispose()
    {
        // Nezměňte tento kód. Umístěte kód pro vyčištění do metody Dispose(bool disposing) výše.
        Dispose(disposing: true);
    }
}
