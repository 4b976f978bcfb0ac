namespace CobranzaAgent.Core.Models;

/// <summary>
/// Motor de base de datos soportado por CobranzaSoft.
/// Determina qué dialecto SQL usar y cómo conectar.
/// </summary>
public enum MotorBd
{
    /// <summary>Firebird/Interbase (extensión .fdb)</summary>
    Firebird = 0,
    /// <summary>SQL Server (conexión remota por LAN)</summary>
    SqlServer = 1,
}
