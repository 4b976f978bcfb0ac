/*
 * Wraps another IClienteService with the same read-through caching used for cartera. When caching
 * is enabled, each call builds a key under "clientes:{empresaId}:", returns a non-null cached
 * value, or calls the wrapped service and stores any non-null result. Results normally live for
 * _config.DefaultTtl, but search results are kept for one minute. When caching is disabled, every
 * call goes straight to the wrapped service.
 */
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Decorador que agrega caché a IClienteService
/// </summary>
public class CachedClienteService : IClienteService
{
    private readonly IClienteService _inner;
    private readonly ICarteraCache _cache;
    private readonly CacheConfig _config;
    private readonly ILogger<CachedClienteService> _logger;

    public CachedClienteService(
        IClienteService inner,
        ICarteraCache cache,
        CacheConfig config,
        ILogger<CachedClienteService> logger)
    {
        _inner = inner;
        _cache = cache;
        _config = config;
        _logger = logger;
    }

    public async Task<ResultadoPaginado<ClienteConSaldo>> ObtenerClientesConSaldoAsync(
        string empresaId,
        int? limite = null,
        int? offset = null,
        string? ordenarPor = null,
        string? direccion = null)
    {
        // The flag is checked before any key is built, so a disabled cache is never read or
        // written.
        if (!_config.Enabled)
        {
            return await _inner.ObtenerClientesConSaldoAsync(empresaId, limite, offset, ordenarPor, direccion);
        }

        // Paging and ordering arguments are part of the key, so each page and order is cached
        // separately.
        var cacheKey = BuildCacheKey("clientes", empresaId, "consaldo", limite, offset, ordenarPor, direccion);
        var cached = await _cache.GetAsync<ResultadoPaginado<ClienteConSaldo>>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerClientesConSaldoAsync(empresaId, limite, offset, ordenarPor, direccion);

        await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        return result;
    }

    public async Task<Cliente?> ObtenerClienteAsync(string empresaId, string claveCliente)
    {
        if (!_config.Enabled)
        {
            return await _inner.ObtenerClienteAsync(empresaId, claveCliente);
        }

        var cacheKey = $"clientes:{empresaId}:detalle:{claveCliente}";
        var cached = await _cache.GetAsync<Cliente>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerClienteAsync(empresaId, claveCliente);

        // A client that is not found is not cached, so a later lookup reaches the wrapped service
        // again.
        if (result != null)
        {
            await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        }

        return result;
    }

    public async Task<List<ClienteConSaldo>> BuscarClientesAsync(
        string empresaId,
        string termino,
        int limite = 20)
    {
        if (!_config.Enabled)
        {
            return await _inner.BuscarClientesAsync(empresaId, termino, limite);
        }

        // The term is lowercased only for the key, so "ACME" and "acme" with the same limite share
        // one entry, even though the wrapped service receives the term as given.
        var cacheKey = $"clientes:{empresaId}:buscar:{termino.ToLowerInvariant()}:{limite}";
        var cached = await _cache.GetAsync<List<ClienteConSaldo>>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.BuscarClientesAsync(empresaId, termino, limite);

        // Caché más corto para búsquedas
        await _cache.SetAsync(cacheKey, result, TimeSpan.FromMinutes(1));
        return result;
    }

    /// <summary>
    /// Uses the same layout as the cartera key builder, but with its own tags. A null or 50 limite
    /// and a null or 0 offset add nothing, so they map to one key. For example, limite 20, offset
    /// 40, ordenarPor "saldo" and direccion "desc" give
    /// "clientes:E1:consaldo:l20_o40_ordsaldo_dirdesc".
    /// </summary>
    private static string BuildCacheKey(
        string prefix,
        string empresaId,
        string operation,
        int? limite,
        int? offset,
        string? ordenarPor,
        string? direccion)
    {
        var key = $"{prefix}:{empresaId}:{operation}";
        var parts = new List<string>();

        if (limite.HasValue && limite != 50) parts.Add($"l{limite}");
        if (offset.HasValue && offset != 0) parts.Add($"o{offset}");
        if (!string.IsNullOrEmpty(ordenarPor)) parts.Add($"ord{ordenarPor}");
        if (!string.IsNullOrEmpty(direccion)) parts.Add($"dir{direccion}");

        if (parts.Count > 0)
        {
            key += ":" + string.Join("_", parts);
        }

        return key;
    }
}
