/*
 * The provider jobs against the test memcached: values, keys, expiry, the shared client and the
 * logged failures.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Mirinex.Cache.Memcached.Tests;

/// <summary>
/// Checks the sync and async memcached providers against the shared test memcached. It covers class
/// round trips, expiry, key normalization and one client shared by providers on the same nodes. It
/// also covers reads that give null and log a warning when no server answers.
/// </summary>
[Collection("memcached")]
public class ProviderTests
{
    readonly string[] nodes;

    public ProviderTests(MemcachedServer server)
    {
        nodes = server.Nodes;
    }

    MemcachedCacheProvider<Item> newProvider(string[] nodeIPs)
    {
        var provider = new MemcachedCacheProvider<Item>(nodeIPs);
        provider.Init();
        return provider;
    }

    [Fact]
    public void InsertGetExistsAndRemoveAClassValue()
    {
        var provider = newProvider(nodes);
        provider.Insert("sync item", new Item { Name = "Kůň", Count = 3, Note = "field" }, TimeSpan.FromMinutes(1));
        var read = provider.Get("sync item");
        // Comparing the public field and a non-ASCII string shows that both survive the trip
        // through the server.
        Assert.Equal(("Kůň", 3, "field"), (read.Name, read.Count, read.Note));
        Assert.True(provider.Exists("sync item"));
        provider.Remove("sync item");
        Assert.False(provider.Exists("sync item"));
        Assert.Null(provider.Get("sync item"));
    }

    [Fact]
    public async Task InsertGetExistsAndRemoveAClassValueAsync()
    {
        var provider = new MemcachedCacheProviderAsync<Item>(nodes);
        provider.Init();
        await provider.InsertAsync("async item", new Item { Name = "Kůň", Count = 3, Note = "field" }, TimeSpan.FromMinutes(1));
        var read = await provider.GetAsync("async item");
        Assert.Equal(("Kůň", 3, "field"), (read.Name, read.Count, read.Note));
        Assert.True(await provider.ExistsAsync("async item"));
        await provider.RemoveAsync("async item");
        Assert.False(await provider.ExistsAsync("async item"));
        Assert.Null(await provider.GetAsync("async item"));
    }

    [Fact]
    public async Task ZeroExpiryIsKeptATwoSecondOneEndsAndANullValueIsLoggedNotStored()
    {
        var log = LogSink.CaptureFor<Item>();
        var provider = newProvider(nodes);
        // The client sends expiry in whole seconds rounded up. Zero stays 0, which memcached keeps
        // with no end, and 2 seconds is gone after the 3.5-second wait.
        provider.Insert("forever", new Item(), TimeSpan.Zero);
        provider.Insert("two seconds", new Item(), TimeSpan.FromSeconds(2));
        // A null value is expected to be refused with a warning, so no entry exists for it.
        provider.Insert("null value", null, TimeSpan.FromMinutes(1));
        Assert.False(provider.Exists("null value"));
        Assert.True(log.HasWarningFor("null value"));
        Assert.True(provider.Exists("two seconds"));
        await Task.Delay(3500);
        Assert.True(provider.Exists("forever"));
        Assert.False(provider.Exists("two seconds"));
    }

    [Fact]
    public void KeysThatNormalizeAlikeShareAnEntryAndAKeyOver1024BytesIsHashed()
    {
        var provider = newProvider(nodes);
        // Lowering and stripping the diacritics turns 'Žluťoučký Kůň' into 'zlutoucky kun', the
        // same text as the second key, so both name one entry.
        provider.Insert("Žluťoučký Kůň", new Item { Name = "normalized" }, TimeSpan.FromMinutes(1));
        Assert.Equal("normalized", provider.Get("zlutoucky kun")?.Name);
        // 600 copies of 'ž' take 1200 bytes in UTF-8, and the client refuses keys over 250 bytes,
        // so reading 'hashed' back means the provider sent a shorter key.
        var longKey = new string('ž', 600);
        provider.Insert(longKey, new Item { Name = "hashed" }, TimeSpan.FromMinutes(1));
        Assert.Equal("hashed", provider.Get(longKey)?.Name);
    }

    [Fact]
    public async Task ProvidersOnTheSameNodesInAnyOrderShareOneClientThatTheLastDisposeFrees()
    {
        var port = nodes[0].Split(':')[1];
        // The same server is named two ways, and the async provider gets the names reversed, yet
        // the test expects all three providers to share one client.
        string[] pair = { "127.0.0.1:" + port, "localhost:" + port };
        var first = newProvider(pair);
        var second = new MemcachedCacheProviderAsync<Item>(pair.Reverse().ToArray());
        second.Init();
        var third = newProvider(pair);
        third.Insert("shared", new Item { Name = "shared" }, TimeSpan.FromMinutes(1));
        first.Dispose();
        Assert.Equal("shared", (await second.GetAsync("shared"))?.Name);
        second.Dispose();
        Assert.Equal("shared", third.Get("shared")?.Name);
        // After the last dispose a read must give null rather than throw. A new provider then
        // builds a fresh client that still finds the entry on the server.
        third.Dispose();
        Assert.Null(third.Get("shared"));
        var fourth = newProvider(pair);
        Assert.Equal("shared", fourth.Get("shared")?.Name);
        fourth.Dispose();
    }

    [Fact]
    public async Task WithTheServerDownReadsGiveDefaultAndLogAWarningWithTheKey()
    {
        var log = LogSink.CaptureFor<Item>();
        // The port was free and its listener is stopped, so no server answers. The client connects
        // only on first use, so Init still succeeds and the reads fail.
        string[] down = { "127.0.0.1:" + MemcachedServer.FreePort() };
        var provider = newProvider(down);
        var providerAsync = new MemcachedCacheProviderAsync<Item>(down);
        providerAsync.Init();
        Assert.Null(provider.Get("sync down"));
        Assert.Null(await providerAsync.GetAsync("async down"));
        Assert.True(log.HasWarningFor("sync down"));
        Assert.True(log.HasWarningFor("async down"));
    }
}
