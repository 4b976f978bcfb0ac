using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Servicio para consultar cartera (facturas, CxP) de empresas.
/// </summary>
public interface ICarteraService
{
    /// <summary>
    /// Obtiene resumen de cartera para una empresa.
    /// </summary>
    Task<CarteraResumen> ObtenerResumenAsync(string empresaId, int? moneda = null);

    /// <summary>
    /// Obtiene facturas vencidas con paginación.
    /// </summary>
    Task<ResultadoPaginado<Factura>> ObtenerCarteraVencidaAsync(
        string empresaId,
        FiltrosCartera? filtros = null);

    /// <summary>
    /// Obtiene todas las facturas pendientes con paginación.
    /// </summary>
    Task<ResultadoPaginado<Factura>> ObtenerFacturasPendientesAsync(
        string empresaId,
        FiltrosCartera? filtros = null);

    /// <summary>
    /// Obtiene cartera de un cliente específico.
    /// </summary>
    Task<CarteraCliente> ObtenerCarteraClienteAsync(
        string empresaId,
        string claveCliente,
        int? moneda = null);

    /// <summary>
    /// Obtiene análisis de antigüedad de saldos.
    /// </summary>
    Task<AnalisisAntiguedad> ObtenerAnalisisAntiguedadAsync(
        string empresaId,
        int? moneda = null);
}
