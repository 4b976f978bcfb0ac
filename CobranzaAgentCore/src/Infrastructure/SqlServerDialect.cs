/*
 * Builds SQL Server fragments for the same ISqlDialect calls as the Firebird dialect.
 */
using CobranzaAgent.Core.Interfaces;

namespace CobranzaAgent.Core.Infrastructure;

public class SqlServerDialect : ISqlDialect
{
    public string Trim(string campo) => $"LTRIM(RTRIM({campo}))";
    /// <summary>
    /// Casting to DATE drops the time of day.
    /// </summary>
    public string FechaActual() => "CAST(GETDATE() AS DATE)";
    public string DiferenciaDias(string fechaMayor, string fechaMenor) => $"DATEDIFF(DAY, {fechaMenor}, {fechaMayor})";
    
    public string LimitarFilas(int cantidad) => $"TOP {cantidad}";

    /// <summary>
    /// The offset is always written, so Paginar(50, 0) gives "OFFSET 0 ROWS FETCH NEXT 50 ROWS
    /// ONLY". SQL Server accepts this clause only after ORDER BY.
    /// </summary>
    public string Paginar(int limite, int offset) 
        => $"OFFSET {offset} ROWS FETCH NEXT {limite} ROWS ONLY";

    public string TablaEmpresa(string nombreBase, string empresaId) 
        => $"{nombreBase}{empresaId.PadLeft(2, '0')}";
}
