namespace CobranzaAgent.Core.Models;

/// <summary>
/// Representa una empresa detectada automáticamente en el sistema.
/// </summary>
/// <param name="Id">Identificador único de la empresa (ej: "E001")</param>
/// <param name="Motor">Motor de base de datos (SqlServer o Firebird)</param>
/// <param name="RutaArchivo">Solo para Firebird: ruta del archivo .fdb</param>
/// <param name="Servidor">Solo para SQL Server: nombre del servidor</param>
/// <param name="BaseDatos">Nombre de la base de datos (SQL Server) o filename (Firebird)</param>
/// <param name="Estado">Estado de la conexión a la empresa</param>
/// <param name="Rfc">RFC de la empresa (si se puede obtener)</param>
/// <param name="MensajeError">Mensaje descriptivo del último error o estado</param>
public record EmpresaDetectada(
    string Id,
    MotorBd Motor,
    string? RutaArchivo = null,
    string? Servidor = null,
    string? BaseDatos = null,
    EstadoConexion Estado = EstadoConexion.Conectada,
    string? Rfc = null,
    string? MensajeError = null);
