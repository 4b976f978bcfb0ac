/*
 * Declares the JSON shapes of the heartbeat exchange: HeartbeatPayload is sent to the server and
 * HeartbeatResponse comes back. Both are immutable records whose properties map to camelCase
 * fields through System.Text.Json attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>
/// Payload enviado al servidor en cada heartbeat.
/// </summary>
public record HeartbeatPayload
{
    /// <summary>
    /// Required, so a payload cannot be built without a status; Version below follows the same
    /// rule.
    /// </summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("uptimeSeconds")]
    public int UptimeSeconds { get; init; }

        [JsonPropertyName("lastSyncSuccess")]
    public bool LastSyncSuccess { get; init; }

    [JsonPropertyName("lastSyncUtc")]
    public DateTime? LastSyncUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an initializer that omits it still yields an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("empresasActivas")]
    public IReadOnlyList<string> EmpresasActivas { get; init; } = Array.Empty<string>();

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("cacheReady")]
    public bool CacheReady { get; init; }
}

/// <summary>
/// Respuesta del servidor al heartbeat.
/// </summary>
public record HeartbeatResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("commands")]
    public IReadOnlyList<string>? Commands { get; init; }

    /// <summary>
    /// Nullable, so a reply without this field reads as null instead of zero; the sync interval
    /// below works the same way.
    /// </summary>
    [JsonPropertyName("heartbeatIntervalMinutes")]
    public int? HeartbeatIntervalMinutes { get; init; }

    [JsonPropertyName("syncIntervalMinutes")]
    public int? SyncIntervalMinutes { get; init; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; init; }
}
