/*
 * Stand-in for the EnyimMemcachedCore package, which cannot be had here: the client options and
 * the registration that puts one client built from them into a service collection.
 */
using System;
using System.Collections.Generic;
using Enyim.Caching.Memcached;
using Microsoft.Extensions.DependencyInjection;

namespace Enyim.Caching.Configuration;

public class MemcachedClientOptions
{
    public List<(string Host, int Port)> Servers { get; } = new List<(string Host, int Port)>();

    public MemcachedProtocol Protocol { get; set; } = MemcachedProtocol.Binary;

    /// <summary>
    /// Kept by name only: the client stores the strings it is handed as UTF-8 whatever it says.
    /// </summary>
    public string Transcoder { get; set; }

    public void AddServer(string address, int port)
    {
        Servers.Add((address, port));
    }
}

public static class EnyimMemcachedServiceCollectionExtensions
{
    /// <summary>
    /// Registers the one IMemcachedClient that the service provider hands out.
    /// </summary>
    public static IServiceCollection AddEnyimMemcached(this IServiceCollection services, Action<MemcachedClientOptions> setupAction)
    {
        var options = new MemcachedClientOptions();
        setupAction(options);
        return services.AddSingleton<IMemcachedClient>(_ => new MemcachedClient(options));
    }
}
