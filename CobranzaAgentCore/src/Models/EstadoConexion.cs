namespace CobranzaAgent.Core.Models;

/// <summary>
/// Estado de la conexión a la base de datos de una empresa.
/// </summary>
public enum EstadoConexion
{
    /// <summary>Conexión exitosa</summary>
    Conectada = 0,
    /// <summary>Necesita configurar usuario/password</summary>
    RequiereCredenciales = 1,
    /// <summary>Hubo un error al conectar</summary>
    Error = 2,
}
