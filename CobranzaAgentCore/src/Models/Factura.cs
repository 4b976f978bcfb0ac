namespace CobranzaAgent.Core.Models;

/// <summary>
/// Factura (cargo) pendiente de un cliente, con lo pagado en abonos.
/// </summary>
public class Factura
{
    public string ClaveCliente { get; init; } = string.Empty;
    public string NoFactura { get; init; } = string.Empty;
    public decimal Cargo { get; init; }
    public DateTime FechaFactura { get; init; }
    public DateTime? FechaVencimiento { get; init; }
    public int Moneda { get; init; }
    public string? Referencia { get; init; }
    public decimal Pagado { get; init; }

    /// <summary>
    /// Saldo pendiente: cargo menos lo pagado.
    /// </summary>
    public decimal Saldo => Cargo - Pagado;

    /// <summary>
    /// Días completos transcurridos desde el vencimiento; nunca negativo.
    /// </summary>
    public int DiasVencido => FechaVencimiento.HasValue
        ? Math.Max((DateTime.Today - FechaVencimiento.Value.Date).Days, 0)
        : 0;

    public bool EstaVencida => DiasVencido > 0;

    /// <summary>
    /// Moneda 2 es USD; cualquier otra, MXN.
    /// </summary>
    public string MonedaDescripcion => Moneda == 2 ? "USD" : "MXN";
}
