using System.Collections.Concurrent;
using System.Threading;
using CobranzaAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Implementación de ICarteraCache usando un diccionario en memoria (ConcurrentDictionary).
/// </summary>
public class InMemoryCarteraCache : ICarteraCache
{
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    private readonly TimeSpan _defaultTtl;
    private readonly ILogger<InMemoryCarteraCache> _logger;

    // Métricas
    private long _hits;
    private long _misses;

    /// <summary>
    /// Representa una entrada en el caché con su valor y fecha de expiración.
    /// </summary>
    private record CacheEntry(object Value, DateTime Expiry)
    {
        /// <summary>
        /// Verifica si la entrada ha expirado según la hora actual UTC.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > Expiry;
    }

    /// <summary>
    /// Inicializa una nueva instancia del caché en memoria.
    /// </summary>
    /// <param name="logger">Logger para registrar eventos del caché.</param>
    /// <param name="defaultTtl">Tiempo de vida por defecto para las entradas (opcional, por defecto 5 minutos).</param>
    public InMemoryCarteraCache(ILogger<InMemoryCarteraCache> logger, TimeSpan? defaultTtl = null)
    {
        _logger = logger;
        _defaultTtl = defaultTtl ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Obtiene un valor del caché por su clave. Si la entrada ha expirado, se elimina y se retorna null.
    /// </summary>
    /// <typeparam name="T">Tipo del valor a obtener del caché.</typeparam>
    /// <param name="key">Clave única para identificar el valor en el caché.</param>
    /// <param name="ct">Token de cancelación para cancelar la operación asíncrona.</param>
    /// <returns>Una tarea que completa con el valor cacheado o null si no existe o ha expirado.</returns>
    public Task<T?> GetAsync<T>(string key, CancellationToken ct = default) where T : class
    {
        // Expiry is checked at read time, so an expired entry stays in memory until it is read,
        // purged or cleared.
        if (_cache.TryGetValue(key, out var entry))
        {
            if (!entry.IsExpired)
            {
                Interlocked.Increment(ref _hits);
                // The "as" cast means a value stored under the same key with another type comes
                // back as null but is still counted as a hit.
                return Task.FromResult(entry.Value as T);
            }

            // Expirada, eliminar: only this entry, not one set for the key meanwhile
            _cache.TryRemove(KeyValuePair.Create(key, entry));
        }

        Interlocked.Increment(ref _misses);
        return Task.FromResult<T?>(null);
    }

    /// <summary>
    /// Almacena un valor en el caché con una clave específica. Si ya existe, se sobrescribe.
    /// </summary>
    /// <typeparam name="T">Tipo del valor a almacenar en caché.</typeparam>
    /// <param name="key">Clave única para identificar el valor en el caché.</param>
    /// <param name="value">Valor a almacenar en caché.</param>
    /// <param name="ttl">Tiempo de vida opcional. Si no se especifica, se usa el TTL por defecto.</param>
    /// <param name="ct">Token de cancelación para cancelar la operación asíncrona.</param>
    /// <returns>Una tarea completada cuando se ha almacenado el valor.</returns>
    public Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default) where T : class
    {
        // With the default TTL, a value set at 10:00:00 UTC expires after 10:05:00; IsExpired uses
        // a strict greater-than, so it is still valid at exactly 10:05:00.
        var expiry = DateTime.UtcNow.Add(ttl ?? _defaultTtl);
        // Overwrites any existing entry and resets its expiry, so repeated sets keep a key alive.
        _cache[key] = new CacheEntry(value, expiry);

        _logger.LogTrace("Cache SET: {Key} (TTL: {Ttl})", key, ttl ?? _defaultTtl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Elimina todas las entradas del caché cuya clave comience con el prefijo especificado.
    /// </summary>
    /// <param name="prefix">Prefijo de las claves a eliminar.</param>
    public void RemoveByPrefix(string prefix)
    {
        var keysToRemove = _cache.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }

        if (keysToRemove.Count > 0)
        {
            _logger.LogDebug("Cache REMOVE: {Count} entries with prefix '{Prefix}'",
                keysToRemove.Count, prefix);
        }
    }

    /// <summary>
    /// Elimina todas las entradas del caché, vaciándolo completamente.
    /// </summary>
    public void Clear()
    {
        // The count is read before Clear without a lock, so entries added concurrently can make
        // the logged number differ from what was removed.
        var count = _cache.Count;
        _cache.Clear();
        _logger.LogInformation("Cache CLEARED: {Count} entries removed", count);
    }

    /// <summary>
    /// Obtiene estadísticas actuales del caché: cantidad de entradas, hits y misses.
    /// </summary>
    /// <returns>Objeto CacheStats con las estadísticas del caché.</returns>
    public CacheStats GetStats()
    {
        var totalEntries = _cache.Count;
        // Expired entries are still counted in TotalEntries, because stats do not purge anything.
        var expiredEntries = _cache.Values.Count(e => e.IsExpired);

        return new CacheStats(
            TotalEntries: totalEntries,
            ExpiredEntries: expiredEntries,
            Hits: Interlocked.Read(ref _hits),
            Misses: Interlocked.Read(ref _misses)
        );
    }

    /// <summary>
    /// Purga manualmente todas las entradas expiradas del caché.
    /// </summary>
    /// <returns>Número de entradas purgadas.</returns>
    public int PurgeExpired()
    {
        var expiredKeys = _cache
            .Where(kv => kv.Value.IsExpired)
            .Select(kv => kv.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            _cache.TryRemove(key, out _);
        }

        if (expiredKeys.Count > 0)
        {
            _logger.LogDebug("Cache PURGE: {Count} expired entries removed", expiredKeys.Count);
        }

        return expiredKeys.Count;
    }
}
