/*
 * Test helpers: a memcached of the tests' own on a free loopback port, shared by every test class
 * through one collection, and a log sink that catches what a cache type's logger writes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mirinex.Cache;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Mirinex.Cache.Memcached.Tests;

public sealed class MemcachedServer : IDisposable
{
    readonly Process process;

    public string[] Nodes { get; }

    public MemcachedServer()
    {
        var port = FreePort();
        var user = Environment.UserName == "root" ? " -u root" : "";
        process = Process.Start("memcached", $"-l 127.0.0.1 -p {port}{user}");
        Nodes = new[] { $"127.0.0.1:{port}" };
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        throw new InvalidOperationException("memcached did not start on port " + port);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

[CollectionDefinition("memcached")]
public class MemcachedCollection : ICollectionFixture<MemcachedServer>
{
}

public sealed class LogSink : ILogEventSink
{
    readonly ConcurrentQueue<LogEvent> events = new ConcurrentQueue<LogEvent>();

    public void Emit(LogEvent logEvent) => events.Enqueue(logEvent);

    /// <summary>
    /// Points BaseCache&lt;T&gt;.Logger, where the providers and caches of T write, at a new sink.
    /// </summary>
    public static LogSink CaptureFor<T>() where T : class
    {
        var sink = new LogSink();
        BaseCache<T>.Logger = Mirinex.Log.Logger.CreateLogger("tests", new LoggerConfiguration().WriteTo.Sink(sink));
        return sink;
    }

    public bool HasWarningFor(string cacheKey) =>
        events.Any(e => e.Level == LogEventLevel.Warning && e.Properties.TryGetValue("cache key", out var key) && key.ToString() == "\"" + cacheKey + "\"");
}

public class Item
{
    public string Name { get; set; }
    public int Count { get; set; }
    public string Note;
}
