using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Configuration;

/// <summary>
/// Configuración de conexión a bases de datos Firebird o SQL Server.
/// Soporta autenticación Windows (integrada) y SQL Authentication.
/// </summary>
public class ConexionConfig
{
    /// <summary>
    /// Tipo de autenticación: "Windows" o "SqlServer"
    /// </summary>
    public string TipoAutenticacion { get; set; } = "Windows";

    /// <summary>
    /// Ruta del archivo .fdb para Firebird
    /// </summary>
    public string? RutaArchivo { get; set; }

    /// <summary>
    /// Servidor de base de datos
    /// </summary>
    public string? Servidor { get; set; }

    /// <summary>
    /// Nombre de la base de datos para SQL Server
    /// </summary>
    public string? BaseDatos { get; set; }

    /// <summary>
    /// Usuario de base de datos (opcional para Firebird, requerido para SQL Server con SqlAuth)
    /// </summary>
    public string? Usuario { get; set; }

    /// <summary>
    /// Contraseña cifrada.
    /// </summary>
    public string? PasswordCifrado { get; set; }

    /// <summary>
    /// Indica si se usa autenticación Windows
    /// </summary>
    public bool UsaWindowsAuth => 
        TipoAutenticacion.Equals("Windows", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Construye el connection string según el motor
    /// </summary>
    public string GenerarConnectionString(MotorBd motor, string? passwordDescifrado = null)
    {
        // Only the two known engines are accepted; any other enum value throws instead of
        // producing a string.
        return motor switch
        {
            MotorBd.Firebird => GenerarConnectionStringFirebird(passwordDescifrado),
            MotorBd.SqlServer => GenerarConnectionStringSqlServer(passwordDescifrado),
            _ => throw new NotSupportedException($"Motor de BD no soportado: {motor}")
        };
    }

    /// <summary>
    /// Builds the Firebird string; absent user, password or server fall back to defaults, so only
    /// the file path is mandatory.
    /// </summary>
    private string GenerarConnectionStringFirebird(string? password)
    {
        if (string.IsNullOrEmpty(RutaArchivo))
            throw new InvalidOperationException("RutaArchivo es requerida para Firebird");

        // Null falls back to the default, but an empty string is kept as given.
        var user = Usuario ?? "SYSDBA";
        var pass = password ?? "masterkey";
        var server = Servidor ?? "localhost";
        // ServerType=0 selects a client/server connection to the given host rather than an
        // embedded engine.
        return $"DataSource={server};Database={RutaArchivo};User={user};Password={pass};Charset=UTF8;ServerType=0";
    }

    /// <summary>
    /// Requires both server and database; with Windows auth the user and password are ignored.
    /// </summary>
    private string GenerarConnectionStringSqlServer(string? password)
    {
        if (string.IsNullOrEmpty(Servidor) || string.IsNullOrEmpty(BaseDatos))
            throw new InvalidOperationException("Servidor y BaseDatos son requeridos para SQL Server");

        // Any value other than "Windows", ignoring case, takes the SQL login path.
        if (UsaWindowsAuth)
        {
            // TrustServerCertificate skips certificate validation so local self-signed servers
            // connect.
            return $"Server={Servidor};Database={BaseDatos};Integrated Security=True;TrustServerCertificate=True";
        }
        else
        {
            if (string.IsNullOrEmpty(Usuario))
                throw new InvalidOperationException("Usuario es requerido para SQL Authentication");

            // The password is inserted as given; a null password yields an empty Password value.
            return $"Server={Servidor};Database={BaseDatos};User Id={Usuario};Password={password};TrustServerCertificate=True";
        }
    }
}
