/*
 * The cache and manager jobs, through the real classes against the test memcached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Mirinex.Cache.Memcached.Tests;

/// <summary>
/// Checks each cache and manager type against the shared test memcached: a value is computed once,
/// stored on the server and read back by a second object or a fresh provider. Each test uses its
/// own keys because the server keeps its entries for the whole collection.
/// </summary>
[Collection("memcached")]
public class CacheTests
{
    readonly string[] nodes;

    public CacheTests(MemcachedServer server)
    {
        nodes = server.Nodes;
    }

    /// <summary>
    /// A new provider reads straight from memcached, so a hit shows the value reached the server.
    /// </summary>
    Item stored(string key)
    {
        var provider = new MemcachedCacheProvider<Item>(nodes);
        provider.Init();
        return provider.Get(key);
    }

    [Fact]
    public void CacheComputesOnAMissAndASecondCacheReadsTheStoredValue()
    {
        var calls = 0;
        // The second cache's function would give an empty Name, so 'from parameters' with calls
        // still at 1 means it read the stored entry.
        var first = new Cache<Item>(TimeSpan.FromMinutes(1), "cache item", p => { calls++; return new Item { Name = (string)p }; }, "from parameters", nodes);
        Assert.Equal("from parameters", first.Get().Name);
        var second = new Cache<Item>(TimeSpan.FromMinutes(1), "cache item", p => { calls++; return new Item(); }, nodes);
        Assert.Equal("from parameters", second.Get().Name);
        Assert.Equal(1, calls);

        // With no key given, the test expects the entry under the full type name of Item.
        new Cache<Item>(TimeSpan.FromMinutes(1), p => new Item { Name = "no key" }, nodes).Get();
        Assert.Equal("no key", stored(typeof(Item).ToString())?.Name);
    }

    [Fact]
    public async Task CacheAsyncComputesOnAMissAndASecondCacheReadsTheStoredValue()
    {
        var calls = 0;
        var first = new CacheAsync<Item>(TimeSpan.FromMinutes(1), "async cache item", p => { calls++; return Task.FromResult(new Item { Name = (string)p }); }, "from parameters", nodes);
        Assert.Equal("from parameters", (await first.GetAsync()).Name);
        var second = new CacheAsync<Item>(TimeSpan.FromMinutes(1), "async cache item", p => { calls++; return Task.FromResult(new Item()); }, nodes);
        Assert.Equal("from parameters", (await second.GetAsync()).Name);
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task AutoUpdateCacheRefreshesTheStoredValueAndLogsAFailedRefresh()
    {
        var log = LogSink.CaptureFor<Item>();
        var calls = 0;
        var failing = 0;
        // Entries last 3 seconds, and the 3.5-second wait leaves room for one refresh, so the
        // stored value moves to 'call 2'. The broken cache works on its first run only and must
        // log a warning with its key.
        var cache = new AutoUpdateCache<Item>(TimeSpan.FromSeconds(3), "auto item", p => new Item { Name = "call " + ++calls }, nodes);
        var broken = new AutoUpdateCache<Item>(TimeSpan.FromSeconds(3), "auto broken", p => ++failing == 1 ? new Item() : throw new InvalidOperationException("refresh failed"), nodes);
        Assert.Equal("call 1", cache.Get().Name);
        broken.Get();
        await Task.Delay(3500);
        Assert.Equal("call 2", stored("auto item")?.Name);
        Assert.True(log.HasWarningFor("auto broken"));
    }

    [Fact]
    public void ManagerGivesOneInstancePerNameAndTypesAndComputesEachKeyOnce()
    {
        var calls = new List<int>();
        var manager = Manager<Item, int>.GetSafeInstance("squares", n => { calls.Add(n); return new Item { Count = n * n }; }, TimeSpan.FromMinutes(1), nodes, n => "#" + n);
        // The same name and type arguments give back the first instance, whose function stays in
        // force since Get(2) still gives 4.
        Assert.Same(manager, Manager<Item, int>.GetSafeInstance("squares", n => null, TimeSpan.Zero, nodes));
        Assert.NotSame(manager, Manager<Item, long>.GetSafeInstance("squares", n => null, TimeSpan.Zero, nodes));
        Assert.Equal(4, manager.Get(2).Count);
        Assert.Equal(4, manager.Get(2).Count);
        Assert.Equal(9, manager.Get(3).Count);
        Assert.Equal(new[] { 2, 3 }, calls);
        // Key 3 is stored under the manager name followed by the key function's text.
        Assert.Equal(9, stored("squares#3")?.Count);
    }

    [Fact]
    public void AutoUpdateCacheManagerGivesOneInstancePerNameAndComputesEachKeyOnce()
    {
        var calls = 0;
        var manager = AutoUpdateCacheManager<Item, int>.GetSafeInstance("auto squares", n => { calls++; return new Item { Count = n * n }; }, TimeSpan.FromMinutes(1), nodes);
        Assert.Same(manager, AutoUpdateCacheManager<Item, int>.GetSafeInstance("auto squares", n => null, TimeSpan.Zero, nodes));
        Assert.Equal(16, manager.Get(4).Count);
        Assert.Equal(16, manager.Get(4).Count);
        Assert.Equal(1, calls);
        // Without a key function, the name and the key are joined directly: 'auto squares' and 4.
        Assert.Equal(16, stored("auto squares4")?.Count);
    }
}
