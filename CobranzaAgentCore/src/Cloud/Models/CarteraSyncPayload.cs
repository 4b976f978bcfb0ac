namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>
/// Payload de sincronización de cartera enviado al servidor en la nube.
/// DTO inmutable que representa el snapshot de cartera en un momento dado.
/// </summary>
public record CarteraSyncPayload
{
    /// <summary>ID de la empresa en el sistema (multi-tenant).</summary>
    public required string EmpresaId { get; init; }

    /// <summary>Tipo de sincronización.</summary>
    public required string SyncType { get; init; }

    /// <summary>Fecha y hora del snapshot.</summary>
    public required DateTime Timestamp { get; init; }

    /// <summary>Checksum del payload.</summary>
    public required string Checksum { get; init; }

    /// <summary>ID del sync anterior.</summary>
    public string? PreviousSyncId { get; init; }

    /// <summary>Resumen global de cartera.</summary>
    public required CarteraResumenSync Resumen { get; init; }

    /// <summary>Distribución por antigüedad.</summary>
    public required IReadOnlyList<AntiguedadRangoSync> Antiguedad { get; init; }

    /// <summary>Detalle de saldos por cliente (con facturas).</summary>
    public required IReadOnlyList<ClienteSync> Clientes { get; init; }
}

/// <summary>Resumen global de cartera para sync.</summary>
public record CarteraResumenSync
{
    /// <summary>
    /// Unlike the required members elsewhere, these totals are optional in the initializer, so any
    /// one left unset is sent as 0 rather than failing to compile; a zero here cannot be told apart
    /// from a missing figure.
    /// </summary>
    public decimal TotalCartera { get; init; }
    /// <summary>
    /// Decimal keeps money amounts exact in base ten, so summing invoice balances into these totals
    /// does not pick up binary rounding drift.
    /// </summary>
    public decimal CarteraVigente { get; init; }
    public decimal CarteraVencida { get; init; }
    /// <summary>
    /// Counts are int; zero is a valid value for an empty portfolio and is also the default when
    /// not set.
    /// </summary>
    public int ClientesConSaldo { get; init; }
    public int FacturasActivas { get; init; }
}

/// <summary>Rango de antigüedad para sync.</summary>
public record AntiguedadRangoSync
{
    /// <summary>
    /// Required, so every range must be named when built; the code puts no limit on its text, and
    /// empty or repeated labels still compile.
    /// </summary>
    public required string Rango { get; init; }
    /// <summary>
    /// Defaults to 0 when omitted, so a range with no debt can be listed with just its label.
    /// </summary>
    public decimal Monto { get; init; }
    /// <summary>
    /// Number of invoices in this range; like Monto it falls back to 0 when not set.
    /// </summary>
    public int Facturas { get; init; }
}

/// <summary>
/// Cliente con detalle de saldo para sync al servidor.
/// </summary>
public record ClienteSync
{
    /// <summary>Número de operación del cliente.</summary>
    public required string Operation { get; init; }

    /// <summary>Clave del cliente en el sistema local.</summary>
    public required string Clave { get; init; }

    /// <summary>Nombre/razón social.</summary>
    public required string Nombre { get; init; }

    /// <summary>RFC del cliente.</summary>
    public string? Rfc { get; init; }

    /// <summary>Email del cliente.</summary>
    public string? Email { get; init; }

    /// <summary>Teléfono del cliente.</summary>
    public string? Telefono { get; init; }

    /// <summary>Saldo total.</summary>
    public decimal SaldoTotal { get; init; }

    /// <summary>Saldo vencido.</summary>
    public decimal SaldoVencido { get; init; }

    /// <summary>Días máximos vencido entre todas las facturas.</summary>
    public int DiasMaxVencido { get; init; }

    /// <summary>Días de crédito autorizados.</summary>
    public int DiasCredito { get; init; }

    /// <summary>Límite de crédito autorizado.</summary>
    public decimal LimiteCredito { get; init; }

    /// <summary>Facturas pendientes del cliente.</summary>
    public IReadOnlyList<FacturaSync> Facturas { get; init; } = Array.Empty<FacturaSync>();
}

/// <summary>
/// Factura pendiente para sync al servidor.
/// Incluida en ClienteSync.Facturas.
/// </summary>
public record FacturaSync
{
    /// <summary>Número de operación de la factura.</summary>
    public required string Operation { get; init; }

    /// <summary>Número de folio de la factura.</summary>
    public required string Folio { get; init; }

    /// <summary>Fecha de emisión.</summary>
    public required DateTime FechaEmision { get; init; }

    /// <summary>Fecha de vencimiento.</summary>
    public required DateTime FechaVencimiento { get; init; }

    /// <summary>Importe total de la factura.</summary>
    public decimal Importe { get; init; }

    /// <summary>Saldo pendiente de la factura.</summary>
    public decimal Saldo { get; init; }

    /// <summary>Días que lleva vencida.</summary>
    public int DiasVencido { get; init; }
}
