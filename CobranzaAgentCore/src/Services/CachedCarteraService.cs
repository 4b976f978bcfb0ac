/*
 * Wraps another ICarteraService so that each read first looks in the shared ICarteraCache and
 * reaches the wrapped service only on a miss. When caching is enabled, every method builds a key,
 * returns a non-null cached value, and on a miss calls through and writes the result for
 * _config.DefaultTtl. The one exception is a missing client, whose null result is not written. All
 * keys begin with "cartera:{empresaId}:", which is the prefix the cache manager removes to drop
 * one company's entries.
 */
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Decorador que agrega caché a ICarteraService
/// </summary>
public class CachedCarteraService : ICarteraService
{
    private readonly ICarteraService _inner;
    private readonly ICarteraCache _cache;
    private readonly CacheConfig _config;
    private readonly ILogger<CachedCarteraService> _logger;

    public CachedCarteraService(
        ICarteraService inner,
        ICarteraCache cache,
        CacheConfig config,
        ILogger<CachedCarteraService> logger)
    {
        _inner = inner;
        _cache = cache;
        _config = config;
        _logger = logger;
    }

    public async Task<CarteraResumen> ObtenerResumenAsync(string empresaId, int? moneda = null)
    {
        // This flag is checked on every call, so with caching disabled nothing is read from or
        // written to the cache.
        if (!_config.Enabled)
        {
            return await _inner.ObtenerResumenAsync(empresaId, moneda);
        }

        // A null moneda is written as 0, so null and an explicit 0 share one entry; for example,
        // empresaId "E1" with no moneda gives "cartera:E1:resumen:0".
        var cacheKey = $"cartera:{empresaId}:resumen:{moneda ?? 0}";
        var cached = await _cache.GetAsync<CarteraResumen>(cacheKey);

        // Only a non-null entry is returned; anything else falls through to the wrapped service.
        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerResumenAsync(empresaId, moneda);

        // The wrapped result is written back under the same key for DefaultTtl, so later calls
        // with the same arguments are served from the cache until the entry expires or is
        // invalidated.
        await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        return result;
    }

    public async Task<ResultadoPaginado<Factura>> ObtenerCarteraVencidaAsync(
        string empresaId,
        FiltrosCartera? filtros = null)
    {
        if (!_config.Enabled)
        {
            return await _inner.ObtenerCarteraVencidaAsync(empresaId, filtros);
        }

        // The filters go into the key, so each combination of page, filter and order is cached
        // separately.
        var cacheKey = BuildCacheKey("cartera", empresaId, "vencida", filtros);
        var cached = await _cache.GetAsync<ResultadoPaginado<Factura>>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerCarteraVencidaAsync(empresaId, filtros);

        await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        return result;
    }

    public async Task<ResultadoPaginado<Factura>> ObtenerFacturasPendientesAsync(
        string empresaId,
        FiltrosCartera? filtros = null)
    {
        if (!_config.Enabled)
        {
            return await _inner.ObtenerFacturasPendientesAsync(empresaId, filtros);
        }

        var cacheKey = BuildCacheKey("cartera", empresaId, "pendientes", filtros);
        var cached = await _cache.GetAsync<ResultadoPaginado<Factura>>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerFacturasPendientesAsync(empresaId, filtros);

        await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        return result;
    }

    public async Task<CarteraCliente?> ObtenerCarteraClienteAsync(
        string empresaId,
        string claveCliente,
        int? moneda = null)
    {
        if (!_config.Enabled)
        {
            return await _inner.ObtenerCarteraClienteAsync(empresaId, claveCliente, moneda);
        }

        // The key covers client and moneda (null as 0), for example "cartera:E1:cliente:C7:0";
        // because of the cartera prefix, this entry is also removed when the company's cartera is
        // invalidated.
        var cacheKey = $"cartera:{empresaId}:cliente:{claveCliente}:{moneda ?? 0}";
        var cached = await _cache.GetAsync<CarteraCliente>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerCarteraClienteAsync(empresaId, claveCliente, moneda);

        // A client that is not found is not stored, so repeated lookups of an unknown client
        // always reach the wrapped service.
        if (result != null)
        {
            await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        }

        return result;
    }

    public async Task<AnalisisAntiguedad> ObtenerAnalisisAntiguedadAsync(string empresaId, int? moneda = null)
    {
        if (!_config.Enabled)
        {
            return await _inner.ObtenerAnalisisAntiguedadAsync(empresaId, moneda);
        }

        var cacheKey = $"cartera:{empresaId}:antiguedad:{moneda ?? 0}";
        var cached = await _cache.GetAsync<AnalisisAntiguedad>(cacheKey);

        if (cached != null)
        {
            _logger.LogDebug("Cache HIT: {Key}", cacheKey);
            return cached;
        }

        _logger.LogDebug("Cache MISS: {Key}", cacheKey);
        var result = await _inner.ObtenerAnalisisAntiguedadAsync(empresaId, moneda);

        await _cache.SetAsync(cacheKey, result, _config.DefaultTtl);
        return result;
    }

    /// <summary>
    /// Builds "{prefix}:{empresaId}:{operation}" and appends one tagged part per set filter, in a
    /// fixed order and joined by underscores. Offset 0 and Limite 50 are left out, so they give the
    /// same key as leaving those values unset. With null filtros, or with nothing set, the key has
    /// no suffix. For example, Moneda 2 and Offset 100 give "cartera:E1:vencida:m2_o100".
    /// </summary>
    private static string BuildCacheKey(
        string prefix,
        string empresaId,
        string operation,
        FiltrosCartera? filtros)
    {
        var key = $"{prefix}:{empresaId}:{operation}";

        if (filtros != null)
        {
            var filtroParts = new List<string>();

            if (filtros.Moneda.HasValue) filtroParts.Add($"m{filtros.Moneda}");
            if (filtros.DiasVencidoMinimo.HasValue) filtroParts.Add($"dmin{filtros.DiasVencidoMinimo}");
            if (filtros.DiasVencidoMaximo.HasValue) filtroParts.Add($"dmax{filtros.DiasVencidoMaximo}");
            if (!string.IsNullOrEmpty(filtros.ClaveCliente)) filtroParts.Add($"c{filtros.ClaveCliente}");
            if (filtros.Offset != 0) filtroParts.Add($"o{filtros.Offset}");
            if (filtros.Limite != 50) filtroParts.Add($"l{filtros.Limite}");
            // The order picks which rows a page holds.
            if (!string.IsNullOrEmpty(filtros.OrdenarPor)) filtroParts.Add($"s{filtros.OrdenarPor}");
            if (!string.IsNullOrEmpty(filtros.Direccion)) filtroParts.Add($"d{filtros.Direccion}");

            if (filtroParts.Count > 0)
            {
                key += ":" + string.Join("_", filtroParts);
            }
        }

        return key;
    }
}
