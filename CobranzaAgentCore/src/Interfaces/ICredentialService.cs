using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Servicio para manejar credenciales de conexión a bases de datos.
/// </summary>
public interface ICredentialService
{
    /// <summary>
    /// Cifra una contraseña para almacenamiento seguro.
    /// </summary>
    string Cifrar(string valorPlano);

    /// <summary>
    /// Descifra una contraseña almacenada.
    /// </summary>
    string Descifrar(string valorCifrado);

    /// <summary>
    /// Prueba si las credenciales por defecto de Firebird funcionan.
    /// </summary>
    Task<bool> ProbarCredencialesFirebirdDefaultAsync(string rutaArchivo);

    /// <summary>
    /// Prueba si Windows Authentication funciona para SQL Server.
    /// </summary>
    Task<bool> ProbarWindowsAuthAsync(string servidor, string baseDatos);

    /// <summary>
    /// Prueba si un usuario y contraseña de SQL Server funcionan.
    /// </summary>
    Task<bool> ProbarCredencialesSqlAsync(string servidor, string baseDatos, string usuario, string password);

    /// <summary>
    /// Guarda credenciales para una empresa.
    /// </summary>
    Task GuardarCredencialesAsync(string empresaId, string usuario, string password);
}
