/*
 * Declares the JSON reply the server sends after it receives a sync batch, with each property
 * mapped to a camelCase field through System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;

namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>
/// Respuesta del servidor al recibir un lote de sincronizacion.
/// </summary>
public record SyncResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("syncId")]
    public string? SyncId { get; init; }

    [JsonPropertyName("recordsProcessed")]
    public int RecordsProcessed { get; init; }

    /// <summary>
    /// Null when the reply carries no next sync time, rather than a default date.
    /// </summary>
    [JsonPropertyName("nextSyncAt")]
    public DateTime? NextSyncAt { get; init; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; init; }
}
