namespace CobranzaAgent.Core.Cloud.Interfaces;

/// <summary>
/// Motor de sincronización con CobranzaCloud.
/// Maneja el ciclo completo de: registro, heartbeat y sync de cartera.
/// </summary>
public interface ISyncEngine
{
    /// <summary>
    /// Inicia el motor de sincronización.
    /// Primero intenta registrarse si no hay token, luego inicia heartbeat loop.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Detiene el motor de sincronización gracefully.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Fuerza una sincronización inmediata de una empresa específica.
    /// </summary>
    Task ForceSyncAsync(string empresaId, CancellationToken ct = default);

    /// <summary>
    /// ¿Está el agente registrado con CobranzaCloud?
    /// </summary>
    bool IsRegistered { get; }

    /// <summary>
    /// ¿Está corriendo un sync en este momento?
    /// </summary>
    bool IsSyncing { get; }

    /// <summary>
    /// Intenta registrar el agente con el código de vinculación.
    /// </summary>
    Task<(bool success, string? error)> TryRegisterAsync(string linkCode, CancellationToken ct = default);
}
