/*
 * Turns an EmpresaConfig into an ADO.NET connection for its engine and gives the SQL dialect for
 * an engine. A stored password is decrypted through ICredentialService only when one is present,
 * and the company's ConexionConfig builds the connection string from it. Connections come back
 * unopened, and the caller opens and disposes them.
 */
using System.Data;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;

namespace CobranzaAgent.Core.Infrastructure;

/// <summary>
/// Crea conexiones Firebird o SQL Server a partir de la configuración de la empresa.
/// </summary>
public class DbConnectionFactory : IDbConnectionFactory
{
    private readonly ICredentialService _credentialService;

    public DbConnectionFactory(ICredentialService credentialService)
    {
        _credentialService = credentialService;
    }

    public IDbConnection CrearConexion(EmpresaConfig empresa)
    {
        // Sin password cifrado, ConexionConfig usa sus valores por defecto.
        var password = string.IsNullOrEmpty(empresa.Conexion.PasswordCifrado)
            ? null
            : _credentialService.Descifrar(empresa.Conexion.PasswordCifrado);
        var connectionString = empresa.Conexion.GenerarConnectionString(empresa.Motor, password);

        // Any engine other than SqlServer gets a Firebird connection here, while ObtenerDialecto
        // throws for engines beyond the two.
        return empresa.Motor == MotorBd.SqlServer
            ? new SqlConnection(connectionString)
            : new FbConnection(connectionString);
    }

    public ISqlDialect ObtenerDialecto(MotorBd motor) => motor switch
    {
        MotorBd.Firebird => new FirebirdDialect(),
        MotorBd.SqlServer => new SqlServerDialect(),
        _ => throw new NotSupportedException($"Motor de BD no soportado: {motor}")
    };
}
