/*
 * Stand-in for the EnyimMemcachedCore package, which cannot be had here: the protocol choice the
 * providers pass. Only the binary protocol is spoken.
 */
namespace Enyim.Caching.Memcached;

public enum MemcachedProtocol
{
    Binary,
}
