/*
 * Drops cached cartera and client entries, either for given companies or all at once, and does
 * nothing while caching is disabled.
 */
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Implementación del gestor de caché para cartera
/// </summary>
public class CarteraCacheManager : ICacheManager
{
    private readonly ICarteraCache _cache;
    private readonly CacheConfig _config;
    private readonly ILogger<CarteraCacheManager> _logger;

    public bool IsEnabled => _config.Enabled;

    public CarteraCacheManager(
        ICarteraCache cache,
        CacheConfig config,
        ILogger<CarteraCacheManager> logger)
    {
        _cache = cache;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// For each company both key prefixes are removed, since a cartera change can alter client
    /// balances. The trailing colon keeps "E1" from also matching "E10". An empty sequence removes
    /// nothing.
    /// </summary>
    public void InvalidateForEmpresas(IEnumerable<string> empresaIds)
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Cache deshabilitado, invalidación ignorada");
            return;
        }

        foreach (var empresaId in empresaIds)
        {
            // Invalidar cartera
            _cache.RemoveByPrefix($"cartera:{empresaId}:");

            // Invalidar clientes (podrían cambiar saldos)
            _cache.RemoveByPrefix($"clientes:{empresaId}:");

            _logger.LogInformation("Caché invalidado para empresa {EmpresaId}", empresaId);
        }
    }

    public void InvalidateAll()
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Cache deshabilitado, invalidación ignorada");
            return;
        }

        // Removes everything through the cache's own Clear, rather than prefix by prefix.
        _cache.Clear();
        _logger.LogInformation("Todo el caché ha sido invalidado");
    }
}
