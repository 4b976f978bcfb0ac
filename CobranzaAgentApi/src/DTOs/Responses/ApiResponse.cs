/*
 * Defines the response shapes the API returns. ApiResponse wraps a single result with a success
 * flag and either data (plus an optional message) or an error. PaginatedResponse carries a list of
 * items together with a PaginationInfo, which works out page numbers from total, limit and offset.
 * The remaining classes are flat payloads for portfolio totals, invoices, per-client portfolio,
 * aging buckets, client details, tenants and connection checks. CarteraClienteResponse nests a
 * ClienteDetalleResponse and a list of FacturaResponse items.
 */
using System.Text.Json.Serialization;
using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Api.DTOs.Responses;

/// <summary>
/// Respuesta API genérica.
/// </summary>
public class ApiResponse<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Ok sets Success to true and leaves Error null, while Fail sets Success to false and leaves
    /// Data at its default, so callers read Data only when Success is true.
    /// </summary>
    public static ApiResponse<T> Ok(T data, string? message = null) =>
        new() { Success = true, Data = data, Message = message };

    public static ApiResponse<T> Fail(string error) =>
        new() { Success = false, Error = error };
}

/// <summary>
/// Respuesta paginada.
/// </summary>
public class PaginatedResponse<T>
{
    /// <summary>
    /// Success defaults to true here, and Pagination defaults to an empty PaginationInfo whose zero
    /// Limit makes both Page and TotalPages return 1.
    /// </summary>
    public bool Success { get; init; } = true;
    public required IReadOnlyList<T> Items { get; init; }
    public PaginationInfo Pagination { get; init; } = new();
}

public class PaginationInfo
{
    public int Total { get; init; }
    public int Limit { get; init; }
    public int Offset { get; init; }
    /// <summary>
    /// The page is 1-based and uses integer division, so Offset 40 with Limit 20 gives 40/20+1 = 3;
    /// a Limit of zero or less always yields 1 rather than dividing by zero.
    /// </summary>
    public int Page => Limit > 0 ? (Offset / Limit) + 1 : 1;
    /// <summary>
    /// The page count rounds up, so Total 45 with Limit 20 gives ceil(2.25) = 3; Total 0 with a
    /// positive Limit gives 0.
    /// </summary>
    public int TotalPages => Limit > 0 ? (int)Math.Ceiling(Total / (double)Limit) : 1;
}

/// <summary>
/// Response para resumen de cartera.
/// </summary>
public class CarteraResumenResponse
{
    public decimal TotalCartera { get; init; }
    public decimal CarteraVencida { get; init; }
    public decimal CarteraPorVencer { get; init; }
    public int TotalFacturas { get; init; }
    public int FacturasVencidas { get; init; }
    public int ClientesConSaldo { get; init; }
    public string Moneda { get; init; } = "MXN";
}

/// <summary>
/// Response para una factura individual.
/// </summary>
public class FacturaResponse
{
    public required string ClaveCliente { get; init; }
    public required string NoFactura { get; init; }
    public decimal Cargo { get; init; }
    public decimal Pagado { get; init; }
    public decimal Saldo { get; init; }
    public DateTime FechaFactura { get; init; }
    public DateTime? FechaVencimiento { get; init; }
    public int DiasVencido { get; init; }
    public bool EstaVencida { get; init; }
    /// <summary>
    /// Moneda is a numeric code, while MonedaDescripcion is set separately and defaults to "MXN",
    /// and nothing in this class keeps the two consistent.
    /// </summary>
    public int Moneda { get; init; }
    public string MonedaDescripcion { get; init; } = "MXN";
    public string? Referencia { get; init; }
}

/// <summary>
/// Response para cartera por cliente.
/// </summary>
public class CarteraClienteResponse
{
    public required ClienteDetalleResponse Cliente { get; init; }
    public decimal SaldoTotal { get; init; }
    public decimal SaldoVencido { get; init; }
    public required List<FacturaResponse> Facturas { get; init; }
}

/// <summary>
/// Response para análisis de antigüedad.
/// </summary>
public class AnalisisAntiguedadResponse
{
    public decimal Corriente { get; init; }
    public decimal Rango1a30 { get; init; }
    public decimal Rango31a60 { get; init; }
    public decimal Rango61a90 { get; init; }
    public decimal RangoMas90 { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Rangos is rebuilt on every read from the five bucket amounts with fixed day bounds: current
    /// is 0–0, and the last bucket starts at 91 with no upper bound. Total is stored independently
    /// and is not summed from these buckets.
    /// </summary>
    public List<RangoAntiguedad> Rangos => new()
    {
        new("Corriente", 0, 0, Corriente),
        new("1-30 días", 1, 30, Rango1a30),
        new("31-60 días", 31, 60, Rango31a60),
        new("61-90 días", 61, 90, Rango61a90),
        new("Más de 90 días", 91, null, RangoMas90)
    };
    public string Moneda { get; init; } = "MXN";
}

/// <summary>
/// A null DiasHasta marks a range with no upper day limit.
/// </summary>
public record RangoAntiguedad(string Nombre, int DiasDesde, int? DiasHasta, decimal Monto);

/// <summary>
/// Response para cliente con saldo.
/// </summary>
public class ClienteConSaldoResponse
{
    public required string Clave { get; init; }
    public required string Nombre { get; init; }
    public string? Rfc { get; init; }
    public string? Email { get; init; }
    public decimal SaldoTotal { get; init; }
    public decimal SaldoVencido { get; init; }
    public int FacturasPendientes { get; init; }
}

/// <summary>
/// Response para detalle completo de cliente.
/// </summary>
public class ClienteDetalleResponse
{
    public required string Clave { get; init; }
    public required string Nombre { get; init; }
    public string? Rfc { get; init; }
    public string? Email { get; init; }
    public string? Telefono { get; init; }
    public string? Celular { get; init; }
    public string? Contacto { get; init; }
    /// <summary>
    /// Emails starts as an empty list, so it is not null unless a caller explicitly assigns null.
    /// </summary>
    public List<string> Emails { get; init; } = new();
    public decimal LimiteCredito { get; init; }
    public int DiasCredito { get; init; }
    public required string Status { get; init; }
}

/// <summary>
/// Response para empresa/tenant.
/// </summary>
public class EmpresaResponse
{
    public required string Id { get; init; }
    public string? Rfc { get; init; }
    public required string Motor { get; init; }
    public bool Activa { get; init; }
    public required string EstadoConexion { get; init; }
    public string? RutaBaseDatos { get; init; }
    public string? MensajeError { get; init; }
}

/// <summary>
/// Response para validación de conexión.
/// </summary>
public class ValidacionConexionResponse
{
    public required string EmpresaId { get; init; }
    public bool Exitoso { get; init; }
    public required string Estado { get; init; }
    public string? Mensaje { get; init; }
    public string? Rfc { get; init; }
}
