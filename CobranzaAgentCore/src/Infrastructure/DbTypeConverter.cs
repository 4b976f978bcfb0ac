using System.Globalization;

namespace CobranzaAgent.Core.Infrastructure;

/// <summary>
/// Convierte valores crudos de columnas (que pueden ser null o DBNull) a tipos .NET.
/// </summary>
public static class DbTypeConverter
{
    private static bool EsNulo(object? valor) => valor is null || valor is DBNull;

    public static int ToInt32(object? valor) =>
        EsNulo(valor) ? 0 : Convert.ToInt32(valor is string s ? s.Trim() : valor, CultureInfo.InvariantCulture);

    public static decimal ToDecimal(object? valor) =>
        EsNulo(valor) ? 0m : Convert.ToDecimal(valor is string s ? s.Trim() : valor, CultureInfo.InvariantCulture);

    /// <summary>
    /// Texto recortado; null cuando el valor es nulo.
    /// </summary>
    public static string? ToString(object? valor) =>
        EsNulo(valor) ? null : Convert.ToString(valor, CultureInfo.InvariantCulture)?.Trim();

    /// <summary>
    /// Texto recortado; el valor por defecto cuando es nulo o queda vacío.
    /// </summary>
    public static string ToStringRequired(object? valor, string valorPorDefecto)
    {
        var texto = ToString(valor);
        return string.IsNullOrEmpty(texto) ? valorPorDefecto : texto;
    }
}
