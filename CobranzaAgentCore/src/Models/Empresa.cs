namespace CobranzaAgent.Core.Models;

/// <summary>
/// Representa una empresa/base de datos.
/// </summary>
public class Empresa
{
    /// <summary>
    /// Identificador único de la empresa (ej: "E001").
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// RFC de la empresa.
    /// </summary>
    public string? Rfc { get; init; }

    /// <summary>
    /// Motor de base de datos.
    /// </summary>
    public MotorBd Motor { get; init; }

    /// <summary>
    /// Indica si la empresa está activa.
    /// </summary>
    public bool Activa { get; init; } = true;

    /// <summary>
    /// Estado de la conexión a la empresa.
    /// </summary>
    public EstadoConexion EstadoConexion { get; set; }

    /// <summary>
    /// Ruta de la base de datos (Firebird).
    /// </summary>
    public string? RutaBaseDatos { get; init; }

    /// <summary>
    /// Mensaje descriptivo del último error o estado.
    /// </summary>
    public string? MensajeError { get; set; }
}
