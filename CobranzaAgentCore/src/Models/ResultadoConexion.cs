namespace CobranzaAgent.Core.Models;

/// <summary>
/// Resultado de validar la conexión a una empresa.
/// </summary>
public record ResultadoConexion(bool Exitoso, EstadoConexion Estado, string Mensaje);
