/*
 * Async key-value cache contract for typed reference values, with optional per-entry lifetime,
 * prefix-based removal and usage statistics.
 */
using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

public interface ICarteraCache
{
    Task<T?> GetAsync<T>(string key, CancellationToken ct = default) where T : class;
    /// <summary>
    /// Omitting ttl passes null, leaving the entry's lifetime to the implementing cache.
    /// </summary>
    Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default) where T : class;
    void RemoveByPrefix(string prefix);
    void Clear();
    CacheStats GetStats();
}
