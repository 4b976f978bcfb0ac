using CobranzaAgent.Core.Cloud.Configuration;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Cloud.Models;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace CobranzaAgent.Core.Cloud.Services;

/// <summary>
/// Motor de sincronización del agente local con el cloud.
/// 
/// RESPONSABILIDADES:
/// 1. Registro del conector (primera vez)
/// 2. Sincronización programada de cartera
/// 3. Heartbeat para monitoreo
/// 4. Manejo de errores
/// 5. Apagado seguro
/// 
/// ESTRATEGIA:
/// - Sync completo cada ForceFullSyncIntervalHours (resiliencia ante corrupción de estado)
/// - Sync delta cada SyncIntervalMinutes (solo empresas con cambios)
/// - Heartbeat cada HeartbeatIntervalMinutes
/// 
/// NOTAS DE IMPLEMENTACIÓN:
/// - Usa un semáforo para evitar solapamientos
/// - Usa CancellationToken para shutdown seguro
/// - Logs estructurados para troubleshooting
/// - Change detection evita procesar datos sin cambios
/// </summary>
public class SyncEngine : ISyncEngine, IDisposable
{
    private readonly ICloudClient _cloudClient;
    private readonly IStateStore _stateStore;
    private readonly IChangeDetector _changeDetector;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AgentConfig _agentConfig;
    private readonly CloudConfig _cloudConfig;
    private readonly ILogger<SyncEngine> _logger;

    private Timer? _syncTimer;
    private Timer? _heartbeatTimer;
    private bool _isSyncing = false;
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly Stopwatch _uptime = new();
    private DateTime _lastFullSyncUtc = DateTime.MinValue;

    // ISyncEngine interface: IsRegistered y IsSyncing como propiedades
    public bool IsRegistered { get; private set; }
    public bool IsSyncing => _isSyncing;

    public SyncEngine(
        ICloudClient cloudClient,
        IStateStore stateStore,
        IChangeDetector changeDetector,
        IServiceScopeFactory scopeFactory,
        AgentConfig agentConfig,
        IOptions<CloudConfig> cloudConfig,
        ILogger<SyncEngine> logger)
    {
        _cloudClient = cloudClient;
        _stateStore = stateStore;
        _changeDetector = changeDetector;
        _scopeFactory = scopeFactory;
        _agentConfig = agentConfig;
        _cloudConfig = cloudConfig.Value;
        _logger = logger;
    }

    /// <summary>
    /// Inicia el motor de sincronización.
    /// Configura el registro inicial y los timers de sync/heartbeat.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("═══════════════════════════════════════════════════");
        _logger.LogInformation("SyncEngine iniciando...");
        _logger.LogInformation("Endpoint: {Endpoint}", _cloudConfig.Endpoint);
        _logger.LogInformation("═══════════════════════════════════════════════════");

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _uptime.Start();

        // ══════════════════════════════════════════════════════════════════════
        // STEP 1: Verificar/ejecutar registro inicial
        // ══════════════════════════════════════════════════════════════════════
        var existingToken = await _stateStore.GetTokenAsync();
        // A stored token counts as registered only while unexpired; a null or expired token sends
        // startup through the link-code registration path.
        IsRegistered = existingToken != null && !existingToken.IsExpired;

        if (!IsRegistered)
        {
            _logger.LogWarning("Conector no registrado. Intentando registro...");
            await TryRegisterOnStartupAsync(_cts.Token);
        }
        else
        {
            _logger.LogInformation("Conector ya registrado. ConnectorId: {Id}", existingToken?.ConnectorId);
        }

        // ══════════════════════════════════════════════════════════════════════
        // STEP 2: Solo iniciar sync si estamos registrados
        // ══════════════════════════════════════════════════════════════════════
        if (IsRegistered)
        {
            // Sync inicial completo
            _logger.LogInformation("Iniciando sincronización inicial completa...");
            await SyncAllEmpresasAsync(fullSync: true, _cts.Token);

            // Configurar timers periódicos
            var syncInterval = TimeSpan.FromMinutes(_cloudConfig.SyncIntervalMinutes);
            var heartbeatInterval = TimeSpan.FromMinutes(_cloudConfig.HeartbeatIntervalMinutes);

            // Both timers fire first after one full interval, not immediately; the initial full
            // sync just above covers the first upload. A registration at start has made them
            // already, and they are kept.
            _syncTimer ??= new Timer(OnSyncTimerElapsed, null, syncInterval, syncInterval);
            _heartbeatTimer ??= new Timer(OnHeartbeatTimerElapsed, null, heartbeatInterval, heartbeatInterval);

            _logger.LogInformation(
                "SyncEngine iniciado. Sync cada {SyncMin} min, heartbeat cada {HbMin} min",
                _cloudConfig.SyncIntervalMinutes, _cloudConfig.HeartbeatIntervalMinutes);
        }
        else
        {
            _logger.LogError("No se pudo registrar el conector. Verifique el código de vinculación en appsettings.json");
        }
    }

    /// <summary>
    /// Detiene el motor de sincronización de forma segura.
    /// Cancela el token y detiene los timers.
    /// </summary>
    public Task StopAsync()
    {
        _logger.LogInformation("SyncEngine deteniendo...");

        _cts?.Cancel();

        // Stopping the timers does not wait for a callback already running; that callback sees the
        // cancelled token.
        _syncTimer?.Change(Timeout.Infinite, 0);
        _heartbeatTimer?.Change(Timeout.Infinite, 0);

        _uptime.Stop();

        _logger.LogInformation("SyncEngine detenido. Uptime: {Uptime}", _uptime.Elapsed);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Fuerza un sync completo de una empresa manualmente.
    /// </summary>
    public async Task ForceSyncAsync(string empresaId, CancellationToken ct = default)
    {
        _logger.LogInformation("Sync forzado solicitado para empresa {EmpresaId}", empresaId);
        // Manual forced syncs bypass _syncLock, so they can run concurrently with a timer cycle on
        // the same company.
        await SyncEmpresaAsync(empresaId, fullSync: true, ct);
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // Timer Handlers
    // ═══════════════════════════════════════════════════════════════════════════

    private async void OnSyncTimerElapsed(object? state)
    {
        if (_cts?.IsCancellationRequested == true) return;

        try
        {
            // Timer ticks always request a delta; SyncAllEmpresasAsync upgrades it to full when
            // the forced interval has elapsed.
            await SyncAllEmpresasAsync(fullSync: false, _cts?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en ciclo de sincronización");
        }
    }

    private async void OnHeartbeatTimerElapsed(object? state)
    {
        if (_cts?.IsCancellationRequested == true) return;

        try
        {
            await SendHeartbeatAsync(_cts?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error enviando heartbeat");
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // Core Sync Logic
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Sincroniza cartera de todas las empresas.
    /// </summary>
    private async Task SyncAllEmpresasAsync(bool fullSync, CancellationToken ct)
    {
        // Evitar solapamiento de syncs
        if (!await _syncLock.WaitAsync(0, ct))
        {
            _logger.LogDebug("Sync ya en progreso, saltando");
            return;
        }

        try
        {
            _isSyncing = true;

            // Si la última sincronización completa es más antigua que ForceFullSyncIntervalHours,
            // forzar sync completo como safeguard ante corrupción de estado.
            var hoursSinceLastFull = (DateTime.UtcNow - _lastFullSyncUtc).TotalHours;
            // A delta run is promoted to full once ForceFullSyncIntervalHours have passed since
            // the last full run. _lastFullSyncUtc starts at DateTime.MinValue, so the first delta
            // after a process start that had no full run is always promoted.
            if (!fullSync && hoursSinceLastFull >= _cloudConfig.ForceFullSyncIntervalHours)
            {
                _logger.LogInformation(
                    "Forzando sync completo. Última sincronización completa fue hace {Hours:F1} horas",
                    hoursSinceLastFull);
                fullSync = true;
            }

            if (fullSync)
            {
                // The timestamp is taken before any company is uploaded, so a full run that fails
                // or is cancelled midway still postpones the next forced full run by the whole
                // interval.
                _lastFullSyncUtc = DateTime.UtcNow;
            }

            using var scope = _scopeFactory.CreateScope();
            var empresaService = scope.ServiceProvider.GetRequiredService<IEmpresaDiscoveryService>();
            var empresas = await empresaService.ObtenerEmpresasAsync();

            _logger.LogInformation(
                "Iniciando sync {Type} de {Count} empresas",
                fullSync ? "COMPLETO" : "DELTA",
                empresas.Count);

            // A delta cycle detects changes once for every company: the detector moves its
            // baseline forward on each call, so a second call would no longer see them.
            var changes = fullSync ? null : await _changeDetector.DetectChangesAsync(ct);

            foreach (var empresa in empresas)
            {
                // Cancellation stops before the next company; a company already in progress
                // receives the token and may finish or throw.
                if (ct.IsCancellationRequested) break;

                await SyncEmpresaAsync(empresa.Id, fullSync, ct,
                    changes?.EmpresasConCambios.FirstOrDefault(e => e.EmpresaId == empresa.Id));
            }
        }
        finally
        {
            _isSyncing = false;
            // Release sits in finally so an exception from company discovery or a cancelled loop
            // cannot leave the semaphore held and block every later cycle.
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Sincroniza la cartera de una empresa específica.
    /// </summary>
    private async Task SyncEmpresaAsync(string empresaId, bool fullSync, CancellationToken ct,
        EmpresaChanges? empresaChanges = null)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Verificar si hay cambios (si no es full sync)
            if (!fullSync)
            {
                // The delta cycle hands each company its entry from one detection. A company
                // missing from EmpresasConCambios is treated as unchanged and skipped.
                if (empresaChanges == null || !empresaChanges.HasChanges)
                {
                    _logger.LogDebug("Sin cambios en empresa {EmpresaId}", empresaId);
                    return;
                }

                _logger.LogInformation(
                    "Cambios detectados en {EmpresaId}: +{Nuevas}, ~{Mod}, -{Del}",
                    empresaId,
                    empresaChanges.NuevasFacturas,
                    empresaChanges.FacturasModificadas,
                    empresaChanges.FacturasEliminadas);
            }

            using var scope = _scopeFactory.CreateScope();
            // The services are the cached ones; an upload must carry what the database holds now.
            scope.ServiceProvider.GetRequiredService<ICacheManager>().InvalidateForEmpresas([empresaId]);
            var carteraService = scope.ServiceProvider.GetRequiredService<ICarteraService>();
            var clienteService = scope.ServiceProvider.GetRequiredService<IClienteService>();

            // Obtener resumen de cartera
            var resumen = await carteraService.ObtenerResumenAsync(empresaId);

            // Obtener antigüedad gerencial (corte anual) para alimentar el dashboard del cloud
            var antiguedad = await carteraService.ObtenerAnalisisAntiguedadAsync(empresaId);

            // Construir payload de sync, with every customer that has a balance: past a first page
            // of 1000 they are read again in one page of the total.
            var clientes = await clienteService.ObtenerClientesConSaldoAsync(empresaId, limite: 1000);
            if (clientes.Total > clientes.Items.Count)
                clientes = await clienteService.ObtenerClientesConSaldoAsync(empresaId, limite: clientes.Total);
            var clientesSync = new List<ClienteSync>();
            
            foreach (var cliente in clientes.Items)
            {
                var carteraCliente = await carteraService.ObtenerCarteraClienteAsync(empresaId, cliente.Clave);
                // A null cartera for a customer yields an empty invoice list rather than an error;
                // the customer is still sent with its balances and DiasMaxVencido of 0.
                var facturasSync = carteraCliente?.Facturas
                    .Select(f => new FacturaSync
                    {
                        Operation = "upsert",
                        Folio = f.NoFactura,
                        FechaEmision = f.FechaFactura,
                        FechaVencimiento = f.FechaVencimiento ?? f.FechaFactura,
                        Importe = f.Cargo,
                        Saldo = f.Saldo,
                        DiasVencido = f.DiasVencido
                    })
                    .ToList() ?? new List<FacturaSync>();

                clientesSync.Add(new ClienteSync
                {
                    Operation = "upsert",
                    Clave = cliente.Clave,
                    Nombre = cliente.Nombre,
                    Rfc = cliente.Rfc,
                    Email = cliente.Email,
                    Telefono = cliente.Telefono,
                    SaldoTotal = cliente.SaldoTotal,
                    SaldoVencido = cliente.SaldoVencido,
                    DiasMaxVencido = facturasSync.Any() ? facturasSync.Max(f => f.DiasVencido) : 0,
                    DiasCredito = cliente.DiasCredito,
                    LimiteCredito = cliente.LimiteCredito,
                    Facturas = facturasSync
                });
            }

            // The checksum stored below comes from this payload, so the persisted LastChecksum
            // always matches what was sent.
            var payload = BuildSyncPayload(empresaId, fullSync, resumen, antiguedad, clientesSync);

            // Enviar a cloud
            var response = await _cloudClient.SyncCarteraAsync(payload, ct);

            // Persistir estado
            await _stateStore.SaveEmpresaStateAsync(empresaId, new EmpresaSyncState
            {
                EmpresaId = empresaId,
                LastSyncUtc = DateTime.UtcNow,
                LastChecksum = payload.Checksum,
                RecordsSynced = response.RecordsProcessed,
                LastSyncSuccess = response.Success,
                LastError = response.ErrorMessage
            });

            // The next delta cycle compares against what this sync sent.
            if (response.Success)
            {
                await _changeDetector.RefreshSnapshotAsync(empresaId, ct);
            }

            stopwatch.Stop();
            _logger.LogInformation(
                "Sync empresa {EmpresaId} completado en {Ms}ms. Records={Records}, Success={Success}",
                empresaId, stopwatch.ElapsedMilliseconds, response.RecordsProcessed, response.Success);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex,
                "Error sincronizando empresa {EmpresaId} después de {Ms}ms",
                empresaId, stopwatch.ElapsedMilliseconds);

            // Guardar estado de error
            await _stateStore.SaveEmpresaStateAsync(empresaId, new EmpresaSyncState
            {
                EmpresaId = empresaId,
                LastSyncUtc = DateTime.UtcNow,
                LastSyncSuccess = false,
                LastError = ex.Message
            });
        }
    }

    /// <summary>
    /// Construye el payload de sincronización con checksum.
    /// </summary>
    private CarteraSyncPayload BuildSyncPayload(
        string empresaId,
        bool fullSync,
        CobranzaAgent.Core.Models.CarteraResumen resumen,
        CobranzaAgent.Core.Models.AnalisisAntiguedad antiguedad,
        List<ClienteSync> clientes)
    {
        var resumenSync = new CarteraResumenSync
        {
            TotalCartera = resumen.TotalCartera,
            CarteraVigente = resumen.CarteraPorVencer,
            CarteraVencida = resumen.CarteraVencida,
            ClientesConSaldo = resumen.ClientesConSaldo,
            FacturasActivas = resumen.TotalFacturas
        };

        // Antigüedad gerencial (corte anual): vigente + buckets 1-30/31-60/61-90/+90 del mismo
        // corte que la cartera gerencial, NO de hoy.
        var antiguedadSync = new List<AntiguedadRangoSync>
        {
            new() { Rango = "vigente", Monto = antiguedad.Corriente, Facturas = 0 },
            new() { Rango = "1-30", Monto = antiguedad.Rango1a30, Facturas = 0 },
            new() { Rango = "31-60", Monto = antiguedad.Rango31a60, Facturas = 0 },
            new() { Rango = "61-90", Monto = antiguedad.Rango61a90, Facturas = 0 },
            new() { Rango = "90+", Monto = antiguedad.RangoMas90, Facturas = 0 }
        };

        // Calcular checksum del contenido
        var contentForHash = $"{empresaId}|{resumen.TotalCartera}|{clientes.Count}|{DateTime.UtcNow:yyyyMMdd}";
        // Checksum is the first 16 hex characters of a SHA-256 over empresaId, TotalCartera, the
        // customer count and the UTC day. Two payloads on the same day with equal totals and
        // counts therefore share a checksum even if individual invoices differ, and the same data
        // yields a new checksum after midnight UTC.
        var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contentForHash)))[..16];

        return new CarteraSyncPayload
        {
            EmpresaId = empresaId,
            SyncType = fullSync ? "full" : "delta",
            Timestamp = DateTime.UtcNow,
            Checksum = checksum,
            Resumen = resumenSync,
            Antiguedad = antiguedadSync,
            Clientes = clientes
        };
    }

    /// <summary>
    /// Intenta registrar el conector al inicio de la aplicación.
    /// Usa el Link Code de la configuración.
    /// </summary>
    private async Task TryRegisterOnStartupAsync(CancellationToken ct)
    {
        // Priorizar código de la configuración; si no hay, usar el del state store
        var linkCode = _cloudConfig.LinkCode;

        if (string.IsNullOrWhiteSpace(linkCode))
        {
            linkCode = await _stateStore.GetLinkCodeAsync();
        }

        if (string.IsNullOrWhiteSpace(linkCode))
        {
            _logger.LogWarning("No hay código de vinculación. Configure 'Cloud.LinkCode' en appsettings.json");
            return;
        }

        var (success, error) = await TryRegisterAsync(linkCode, ct);

        if (!success)
        {
            _logger.LogError("Registro fallido al inicio: {Error}", error);
        }
    }

    /// <summary>
    /// Intenta registrar el conector con un Link Code (para UI).
    /// Permite registrar manualmente desde la interfaz sin reiniciar.
    /// </summary>
    public async Task<(bool success, string? error)> TryRegisterAsync(string linkCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(linkCode))
        {
            return (false, "El código de vinculación es requerido");
        }

        _logger.LogInformation("Intentando registro con código de vinculación");

        try
        {
            var result = await _cloudClient.RegisterAsync(linkCode, ct);
            // A failed re-registration also sets IsRegistered to false, which makes later
            // heartbeats return without sending.
            IsRegistered = result.Success;

            if (IsRegistered)
            {
                _logger.LogInformation("✓ Registro exitoso. ConnectorId: {Id}", result.ConnectorId);

                // Si los timers aún no están iniciados, iniciarlos ahora
                if (_syncTimer == null && _cts is not null)
                {
                    var syncInterval = TimeSpan.FromMinutes(_cloudConfig.SyncIntervalMinutes);
                    var heartbeatInterval = TimeSpan.FromMinutes(_cloudConfig.HeartbeatIntervalMinutes);

                    _syncTimer = new Timer(OnSyncTimerElapsed, null, syncInterval, syncInterval);
                    _heartbeatTimer = new Timer(OnHeartbeatTimerElapsed, null, heartbeatInterval, heartbeatInterval);

                    _logger.LogInformation("Timers de sync y heartbeat iniciados tras registro exitoso");
                }

                // Ejecutar sincronización inicial en background (no bloquear respuesta al UI)
                if (_cts is not null)
                {
                    _logger.LogInformation("Ejecutando sincronización inicial tras vinculación...");
                    // Fire and forget so the UI call returns right away; errors are logged inside
                    // because nothing awaits this task.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // If a sync is already running this call returns immediately without
                            // syncing, because of the zero-timeout lock.
                            await SyncAllEmpresasAsync(fullSync: true, _cts.Token);
                            _logger.LogInformation("Sincronización inicial completada tras vinculación");
                        }
                        catch (Exception syncEx)
                        {
                            _logger.LogError(syncEx, "Error en sincronización inicial tras vinculación");
                        }
                    });
                }

                return (true, null);
            }
            else
            {
                var error = $"[{result.ErrorCode}] {result.ErrorMessage}";
                _logger.LogError("✗ Registro fallido: {Error}", error);
                return (false, error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error durante registro con cloud");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Envía heartbeat al cloud con el estado del agente.
    /// </summary>
    private async Task SendHeartbeatAsync(CancellationToken ct)
    {
        // Heartbeats are skipped while unregistered; the timer keeps firing.
        if (!IsRegistered) return;

        using var scope = _scopeFactory.CreateScope();
        var empresaService = scope.ServiceProvider.GetRequiredService<IEmpresaDiscoveryService>();
        var empresas = await empresaService.ObtenerEmpresasAsync();

        var (lastSyncSuccess, lastSyncTime) = await GetLastSyncStateAsync();

        var payload = new HeartbeatPayload
        {
            Status = lastSyncSuccess ? "healthy" : "degraded",
            UptimeSeconds = (int)_uptime.Elapsed.TotalSeconds,
            LastSyncSuccess = lastSyncSuccess,
            LastSyncUtc = lastSyncTime,
            EmpresasActivas = empresas.Select(e => e.Id).ToList(),
            Version = "2.1.1",
            CacheReady = true  // Siempre true
        };

        var response = await _cloudClient.HeartbeatAsync(payload, ct);

        if (response.Success)
        {
            _logger.LogDebug("Heartbeat enviado correctamente");
            
            // Registrar comandos del cloud
            if (response.Commands?.Any() == true)
            {
                // Commands returned by the cloud are only logged, not executed.
                foreach (var cmd in response.Commands)
                {
                    _logger.LogInformation("Comando del cloud: {Command}", cmd);
                }
            }
        }
    }

    private async Task<(bool success, DateTime? time)> GetLastSyncStateAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var empresaService = scope.ServiceProvider.GetRequiredService<IEmpresaDiscoveryService>();
        var empresas = await empresaService.ObtenerEmpresasAsync();

        // With no companies the agent reports success and no last sync time.
        if (!empresas.Any())
            return (true, null);

        var allSuccess = true;
        DateTime? lastSync = null;

        foreach (var empresa in empresas)
        {
            var state = await _stateStore.GetEmpresaStateAsync(empresa.Id);
            // Companies with no saved state are ignored, so they neither degrade the status nor
            // set the last sync time.
            if (state != null)
            {
                allSuccess &= state.LastSyncSuccess;
                if (lastSync == null || state.LastSyncUtc > lastSync)
                    lastSync = state.LastSyncUtc;
            }
        }

        return (allSuccess, lastSync);
    }

    #region Helper Methods

    private static int CalcularDiasVencido(DateTime fechaVencimiento)
    {
        // Whole days between today and the due date in local time; a date in the future gives a
        // negative difference, which is clamped to 0.
        var dias = (DateTime.Today - fechaVencimiento.Date).Days;
        return dias > 0 ? dias : 0;
    }
    #endregion

    public void Dispose()
    {
        // Cancel runs before disposal so in-flight work observes cancellation rather than a
        // disposed token source.
        _cts?.Cancel();
        _cts?.Dispose();
        _syncTimer?.Dispose();
        _heartbeatTimer?.Dispose();
        _syncLock.Dispose();
    }
}
