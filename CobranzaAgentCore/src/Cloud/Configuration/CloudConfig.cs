using System.ComponentModel.DataAnnotations;

namespace CobranzaAgent.Core.Cloud.Configuration;

/// <summary>
/// Configuración para conexión con CobranzaCloud API.
/// Se guarda en appsettings.json bajo la sección "Cloud".
/// </summary>
public class CloudConfig
{
    /// <summary>
    /// Configuration binding reads these settings from this key, so renaming the constant stops the
    /// agent from picking up its "Cloud" settings and it falls back to the defaults below without
    /// an error. The defaults give a sync every 15 minutes and a heartbeat every 5, so three
    /// heartbeats fall within each sync interval and each 1-hour full sync replaces every fourth
    /// sync.
    /// </summary>
    public const string SectionName = "Cloud";

    /// <summary>
    /// URL base de la API de CobranzaCloud
    /// </summary>
    public string Endpoint { get; set; } = "https://api.sync-service.example";

    /// <summary>
    /// Código de vinculación (8 caracteres) para conectar este agente
    /// A la cuenta de CobranzaCloud del usuario
    /// </summary>
    public string? LinkCode { get; set; }

    /// <summary>
    /// Intervalo entre sincronizaciones de cartera (minutos)
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 15;

    /// <summary>
    /// Intervalo entre heartbeats de estado (minutos)
    /// </summary>
    public int HeartbeatIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Timeout para requests HTTP a la nube (segundos)
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Número de reintentos ante fallo de conexión
    /// </summary>
    public int RetryCount { get; set; } = 3;

    /// <summary>
    /// Comprimir payloads (gzip)
    /// </summary>
    public bool EnableCompression { get; set; } = true;

    /// <summary>
    /// Forzar sync completo (no incremental) cada N horas
    /// </summary>
    public int ForceFullSyncIntervalHours { get; set; } = 1;
}
