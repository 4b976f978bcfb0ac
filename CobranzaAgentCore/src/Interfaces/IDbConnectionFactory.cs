using System.Data;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Factory para crear conexiones a bases de datos de CobranzaSoft.
/// Soporta Firebird y SQL Server.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>
    /// Crea una conexión a la base de datos de una empresa.
    /// </summary>
    IDbConnection CrearConexion(EmpresaConfig empresa);

    /// <summary>
    /// Obtiene el dialecto SQL específico para un motor de BD.
    /// </summary>
    ISqlDialect ObtenerDialecto(MotorBd motor);
}
