using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Configuration;

/// <summary>
/// Configuración de una empresa (instancia Aspel) y de su conexión.
/// </summary>
public class EmpresaConfig
{
    /// <summary>
    /// Identificador de la empresa; también da el sufijo de las tablas (ej: "01").
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Nombre descriptivo de la empresa.
    /// </summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// RFC de la empresa.
    /// </summary>
    public string? Rfc { get; set; }

    /// <summary>
    /// Motor de base de datos.
    /// </summary>
    public MotorBd Motor { get; set; }

    /// <summary>
    /// Indica si la empresa está activa.
    /// </summary>
    public bool Activa { get; set; } = true;

    /// <summary>
    /// Datos de conexión a la base de datos.
    /// </summary>
    public ConexionConfig Conexion { get; set; } = new();

    /// <summary>
    /// Id rellenado a dos dígitos, como lo hacen los dialectos con los nombres de tabla.
    /// </summary>
    public string NumeroFormateado => Id.PadLeft(2, '0');
}
