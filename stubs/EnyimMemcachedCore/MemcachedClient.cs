/*
 * Stand-in for the EnyimMemcachedCore package, which cannot be had here: a small memcached client
 * that speaks the binary protocol (get, set, delete) over TCP. Values are strings, stored as
 * UTF-8. Each key goes to one node picked by an FNV-1a hash of the key. A node connects on first
 * use, so building the client never fails while the server is down, and it drops its connection
 * after an error so that the next call connects anew.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Enyim.Caching.Configuration;

namespace Enyim.Caching;

public interface IMemcachedClient : IDisposable
{
    bool Set(string key, object value, TimeSpan expiration);
    bool TryGet(string key, out object value);
    bool Remove(string key);
    Task<bool> SetAsync(string key, object value, TimeSpan expiration);
    Task<GetOperationResult> GetAsync(string key);
    Task<bool> RemoveAsync(string key);
}

/// <summary>
/// Success: the server answered the get, hit or miss. HasValue: it was a hit.
/// </summary>
public class GetOperationResult
{
    public bool Success { get; init; }
    public bool HasValue { get; init; }
    public object Value { get; init; }
}

public class MemcachedClient : IMemcachedClient
{
    const byte OpGet = 0x00, OpSet = 0x01, OpDelete = 0x04;
    const int StatusOk = 0, StatusKeyNotFound = 1;
    const int MaxKeyLength = 250;
    /// <summary>
    /// memcached reads an expiry over 30 days as an absolute Unix time.
    /// </summary>
    const long MaxRelativeSeconds = 60 * 60 * 24 * 30;

    readonly Node[] nodes;
    bool disposed;

    public MemcachedClient(MemcachedClientOptions options)
    {
        nodes = options.Servers.Select(s => new Node(s.Host, s.Port)).ToArray();
    }

    public bool Set(string key, object value, TimeSpan expiration) => SetAsync(key, value, expiration).GetAwaiter().GetResult();

    public bool TryGet(string key, out object value)
    {
        var result = GetAsync(key).GetAwaiter().GetResult();
        value = result.Value;
        return result.HasValue;
    }

    public bool Remove(string key) => RemoveAsync(key).GetAwaiter().GetResult();

    /// <summary>
    /// The expiry goes in whole seconds rounded up, so a sub-second one never becomes 0, which
    /// memcached reads as "never".
    /// </summary>
    public async Task<bool> SetAsync(string key, object value, TimeSpan expiration)
    {
        var seconds = (long)Math.Ceiling(expiration.TotalSeconds);
        if (seconds > MaxRelativeSeconds) seconds += DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var extras = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(extras.AsSpan(4), (uint)seconds);
        var (status, _) = await send(OpSet, key, extras, Encoding.UTF8.GetBytes((string)value)).ConfigureAwait(false);
        return status == StatusOk;
    }

    public async Task<GetOperationResult> GetAsync(string key)
    {
        var (status, value) = await send(OpGet, key, Array.Empty<byte>(), Array.Empty<byte>()).ConfigureAwait(false);
        return new GetOperationResult
        {
            Success = status == StatusOk || status == StatusKeyNotFound,
            HasValue = status == StatusOk,
            Value = status == StatusOk ? Encoding.UTF8.GetString(value) : null,
        };
    }

    public async Task<bool> RemoveAsync(string key)
    {
        var (status, _) = await send(OpDelete, key, Array.Empty<byte>(), Array.Empty<byte>()).ConfigureAwait(false);
        return status == StatusOk;
    }

    Task<(int Status, byte[] Value)> send(byte opcode, string key, byte[] extras, byte[] value)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var keyBytes = Encoding.UTF8.GetBytes(key);
        if (keyBytes.Length > MaxKeyLength) throw new ArgumentException("memcached takes keys of at most 250 bytes", nameof(key));
        uint hash = 2166136261;
        foreach (var b in keyBytes) hash = (hash ^ b) * 16777619;
        return nodes[hash % nodes.Length].Execute(opcode, keyBytes, extras, value);
    }

    public void Dispose()
    {
        disposed = true;
        foreach (var node in nodes) node.Dispose();
    }

    /// <summary>
    /// One server and its connection; requests to it go one at a time.
    /// </summary>
    sealed class Node : IDisposable
    {
        readonly string host;
        readonly int port;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        TcpClient tcp;

        public Node(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Sends one request (24-byte header, extras, key, value) and returns the response's status
        /// and its value, the body after the extras and the key.
        /// </summary>
        public async Task<(int Status, byte[] Value)> Execute(byte opcode, byte[] key, byte[] extras, byte[] value)
        {
            var request = new byte[24 + extras.Length + key.Length + value.Length];
            request[0] = 0x80;
            request[1] = opcode;
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)key.Length);
            request[4] = (byte)extras.Length;
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(8), (uint)(request.Length - 24));
            extras.CopyTo(request, 24);
            key.CopyTo(request, 24 + extras.Length);
            value.CopyTo(request, 24 + extras.Length + key.Length);

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (tcp == null)
                {
                    tcp = new TcpClient();
                    await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                }
                var stream = tcp.GetStream();
                await stream.WriteAsync(request).ConfigureAwait(false);
                var header = new byte[24];
                await stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8))];
                await stream.ReadExactlyAsync(body).ConfigureAwait(false);
                var skip = header[4] + BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                return (BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6)), body[skip..]);
            }
            catch
            {
                tcp?.Dispose();
                tcp = null;
                throw;
            }
            finally
            {
                gate.Release();
            }
        }

        public void Dispose()
        {
            tcp?.Dispose();
        }
    }
}
