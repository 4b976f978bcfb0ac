using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Services;

namespace CobranzaAgent.Service;

/// <summary>
/// Llena el caché de cartera al iniciar y, cada CacheConfig.DetectionInterval, invalida el caché
/// de las empresas cuyas facturas cambiaron. Usa su propio detector de cambios: el detector avanza
/// su snapshot en cada llamada, así que no se comparte con SyncEngine.
/// </summary>
public class CacheBackgroundService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AgentConfig _agentConfig;
    private readonly CacheConfig _cacheConfig;
    private readonly ICacheManager _cacheManager;
    private readonly IChangeDetector _changeDetector;
    private readonly ILogger<CacheBackgroundService> _logger;

    /// <summary>
    /// True una vez que al menos una empresa respondió al llenado del caché.
    /// </summary>
    public static bool IsCacheReady { get; private set; }

    public CacheBackgroundService(
        IServiceScopeFactory scopeFactory,
        AgentConfig agentConfig,
        CacheConfig cacheConfig,
        ICacheManager cacheManager,
        IDbConnectionFactory connectionFactory,
        ILoggerFactory loggerFactory)
    {
        _scopeFactory = scopeFactory;
        _agentConfig = agentConfig;
        _cacheConfig = cacheConfig;
        _cacheManager = cacheManager;
        _changeDetector = new SnapshotChangeDetector(
            agentConfig, connectionFactory, loggerFactory.CreateLogger<SnapshotChangeDetector>());
        _logger = loggerFactory.CreateLogger<CacheBackgroundService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await LlenarCacheAsync(stoppingToken);

        using var timer = new PeriodicTimer(_cacheConfig.DetectionInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                if (!IsCacheReady)
                {
                    await LlenarCacheAsync(stoppingToken);
                    continue;
                }

                var cambios = await _changeDetector.DetectChangesAsync(stoppingToken);
                if (cambios.EmpresasConCambios.Count > 0)
                {
                    _cacheManager.InvalidateForEmpresas(cambios.EmpresasConCambios.Select(e => e.EmpresaId));
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error en el ciclo de detección de cambios del caché");
            }
        }
    }

    /// <summary>
    /// Carga el resumen de cada empresa activa (queda en caché) y toma el snapshot base del detector.
    /// </summary>
    private async Task LlenarCacheAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var carteraService = scope.ServiceProvider.GetRequiredService<ICarteraService>();

        foreach (var empresa in _agentConfig.ObtenerEmpresasActivas().ToList())
        {
            try
            {
                await _changeDetector.RefreshSnapshotAsync(empresa.Id, ct);
                await carteraService.ObtenerResumenAsync(empresa.Id);
                IsCacheReady = true;
                _logger.LogInformation("Caché cargado para empresa {EmpresaId}", empresa.Id);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("No se pudo cargar el caché de la empresa {EmpresaId}: {Error}",
                    empresa.Id, LogSanitizer.Sanitize(ex.Message));
            }
        }
    }
}
