namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Dialecto SQL específico para cada motor de base de datos.
/// Firebird y SQL Server tienen sintaxis diferente para varias operaciones.
/// </summary>
public interface ISqlDialect
{
    /// <summary>
    /// Función para eliminar espacios (Firebird: TRIM, SQL Server: LTRIM(RTRIM()))
    /// </summary>
    string Trim(string campo);

    /// <summary>
    /// Función para obtener fecha actual
    /// </summary>
    string FechaActual();

    /// <summary>
    /// Función para calcular diferencia en días
    /// </summary>
    string DiferenciaDias(string fechaMayor, string fechaMenor);

    /// <summary>
    /// Sintaxis para limitar resultados (Firebird: FIRST/ROWS, SQL Server: TOP)
    /// </summary>
    string LimitarFilas(int cantidad);

    /// <summary>
    /// Sintaxis para paginar resultados
    /// </summary>
    string Paginar(int limite, int offset);

    /// <summary>
    /// Genera el nombre de tabla con el ID de empresa
    /// </summary>
    string TablaEmpresa(string nombreBase, string empresaId);
}
