/*
 * Builds Firebird SQL fragments that callers place into queries through ISqlDialect.
 */
using CobranzaAgent.Core.Interfaces;

namespace CobranzaAgent.Core.Infrastructure;

public class FirebirdDialect : ISqlDialect
{
    public string Trim(string campo) => $"TRIM({campo})";
    public string FechaActual() => "CURRENT_DATE";
    public string DiferenciaDias(string fechaMayor, string fechaMenor) => $"DATEDIFF(DAY, {fechaMenor}, {fechaMayor})";
    
    public string LimitarFilas(int cantidad) => $"FIRST {cantidad}";

    /// <summary>
    /// FIRST and SKIP go right after SELECT, and SKIP is left out when offset is zero: Paginar(50,
    /// 0) gives "FIRST 50", Paginar(50, 100) gives "FIRST 50 SKIP 100".
    /// </summary>
    public string Paginar(int limite, int offset)
    {
        if (offset > 0)
            return $"FIRST {limite} SKIP {offset}";
        return $"FIRST {limite}";
    }

    /// <summary>
    /// Pads the id with leading zeros to two characters, so ("CLIENTES", "3") gives "CLIENTES03".
    /// </summary>
    public string TablaEmpresa(string nombreBase, string empresaId) 
        => $"{nombreBase}{empresaId.PadLeft(2, '0')}";
}
