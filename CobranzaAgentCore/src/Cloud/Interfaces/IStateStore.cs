using CobranzaAgent.Core.Cloud.Models;

namespace CobranzaAgent.Core.Cloud.Interfaces;

/// <summary>
/// Almacenamiento persistente de estado de sincronización.
/// Guarda schema_hash, last_sync_at, tokens, etc.
/// </summary>
public interface IStateStore
{
    /// <summary>
    /// Obtiene el estado de sincronización de una empresa.
    /// </summary>
    Task<EmpresaSyncState?> GetEmpresaStateAsync(string empresaId);

    /// <summary>
    /// Guarda el estado de sincronización de una empresa.
    /// </summary>
    Task SaveEmpresaStateAsync(string empresaId, EmpresaSyncState state);

    /// <summary>
    /// Obtiene el token actual (DPAPI protegido).
    /// </summary>
    Task<TokenState?> GetTokenAsync();

    /// <summary>
    /// Guarda el token (se protege con DPAPI automáticamente).
    /// </summary>
    Task SaveTokenAsync(TokenState token);

    /// <summary>
    /// Obtiene el installation_id único de esta máquina.
    /// </summary>
    Task<string> GetInstallationIdAsync();

    /// <summary>
    /// Obtiene el código de vinculación actual (si existe).
    /// </summary>
    Task<string?> GetLinkCodeAsync();

    /// <summary>
    /// Guarda el código de vinculación después de un deep link.
    /// </summary>
    Task SaveLinkCodeAsync(string code);

    /// <summary>
    /// Limpia todo el estado (para /reset endpoint).
    /// </summary>
    Task ClearAllAsync();
}
