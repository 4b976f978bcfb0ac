/*
 * Declares the JSON body of the agent's initial registration with the server. It carries a link
 * code, a machine fingerprint, the connector's identity and type, and the Aspel companies, each
 * described by an EmpresaInfo record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>
/// Solicitud de registro inicial del agente con el servidor.
/// </summary>
public record RegistrationRequest
{
    /// <summary>
    /// The five string properties from here to Tipo are all required, so an object initializer that
    /// leaves any of them out does not compile.
    /// </summary>
    [JsonPropertyName("linkCode")]
    public required string LinkCode { get; init; }

    [JsonPropertyName("machineFingerprint")]
    public required string MachineFingerprint { get; init; }

    [JsonPropertyName("connectorName")]
    public required string ConnectorName { get; init; }

    [JsonPropertyName("connectorVersion")]
    public required string ConnectorVersion { get; init; }

    [JsonPropertyName("tipo")]
    public required string Tipo { get; init; }

    [JsonPropertyName("empresas")]
    public IReadOnlyList<EmpresaInfo> Empresas { get; init; }

    /// <summary>
    /// Optional; stays null when the caller does not set it, as does the signature below.
    /// </summary>
    [JsonPropertyName("installationId")]
    public string? InstallationId { get; init; }

    [JsonPropertyName("aspelSignature")]
    public string? AspelSignature { get; init; }
}

/// <summary>
/// Información básica de una empresa Aspel.
/// </summary>
public record EmpresaInfo
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("nombre")]
    public required string Nombre { get; init; }

    [JsonPropertyName("baseDatos")]
    public string? BaseDatos { get; init; }
}
