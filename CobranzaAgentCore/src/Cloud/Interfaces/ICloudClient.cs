using CobranzaAgent.Core.Cloud.Models;

namespace CobranzaAgent.Core.Cloud.Interfaces;

/// <summary>
/// Cliente HTTP para comunicación con CobranzaCloud API
/// </summary>
public interface ICloudClient
{
    /// <summary>
    /// Registra este agente usando el código de vinculación
    /// </summary>
    Task<RegistrationResponse?> RegisterAsync(
        string linkCode,
        CancellationToken ct = default);

    /// <summary>
    /// Envía datos de cartera a la nube
    /// </summary>
    Task<SyncResponse?> SyncCarteraAsync(
        CarteraSyncPayload payload,
        CancellationToken ct = default);

    /// <summary>
    /// Envía heartbeat de estado
    /// </summary>
    Task<HeartbeatResponse?> HeartbeatAsync(
        HeartbeatPayload payload,
        CancellationToken ct = default);

    /// <summary>
    /// Refresca el access token usando el refresh token
    /// </summary>
    Task<TokenRefreshResponse?> RefreshTokenAsync(
        string refreshToken,
        CancellationToken ct = default);

    /// <summary>
    /// Notifica a la cloud que el agente se está desconectando.
    /// </summary>
    Task<bool> NotifyUnlinkAsync(
        string reason = "user_requested",
        CancellationToken ct = default);
}
