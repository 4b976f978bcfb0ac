namespace CobranzaAgent.Core.Models;

/// <summary>
/// Resumen de cartera para una empresa.
/// </summary>
public class CarteraResumen
{
    /// <summary>
    /// Total de cartera (suma de saldos pendientes).
    /// </summary>
    public decimal TotalCartera { get; init; }

    /// <summary>
    /// Cartera vencida (facturas vencidas).
    /// </summary>
    public decimal CarteraVencida { get; init; }

    /// <summary>
    /// Cartera no vencida (facturas por vencer).
    /// </summary>
    public decimal CarteraPorVencer { get; init; }

    /// <summary>
    /// Número de facturas pendientes.
    /// </summary>
    public int TotalFacturas { get; init; }

    /// <summary>
    /// Número de facturas vencidas.
    /// </summary>
    public int FacturasVencidas { get; init; }

    /// <summary>
    /// Número de clientes con saldo pendiente.
    /// </summary>
    public int ClientesConSaldo { get; init; }

    /// <summary>
    /// Moneda (MXN por defecto).
    /// </summary>
    public string Moneda { get; init; } = "MXN";
}

/// <summary>
/// Cartera de un cliente específico.
/// </summary>
public class CarteraCliente
{
    /// <summary>
    /// Información del cliente.
    /// </summary>
    public required Cliente Cliente { get; init; }

    /// <summary>
    /// Saldo total pendiente.
    /// </summary>
    public decimal SaldoTotal { get; init; }

    /// <summary>
    /// Saldo vencido.
    /// </summary>
    public decimal SaldoVencido { get; init; }

    /// <summary>
    /// Lista de facturas pendientes.
    /// </summary>
    public required IReadOnlyList<Factura> Facturas { get; init; }
}

/// <summary>
/// Análisis de antigüedad de saldos.
/// </summary>
public class AnalisisAntiguedad
{
    /// <summary>
    /// Monto corriente (no vencido o vigente).
    /// </summary>
    public decimal Corriente { get; init; }

    /// <summary>
    /// Monto vencido de 1 a 30 días.
    /// </summary>
    public decimal Rango1a30 { get; init; }

    /// <summary>
    /// Monto vencido de 31 a 60 días.
    /// </summary>
    public decimal Rango31a60 { get; init; }

    /// <summary>
    /// Monto vencido de 61 a 90 días.
    /// </summary>
    public decimal Rango61a90 { get; init; }

    /// <summary>
    /// Monto vencido más de 90 días.
    /// </summary>
    public decimal RangoMas90 { get; init; }

    /// <summary>
    /// Total de la cartera.
    /// </summary>
    public decimal Total => Corriente + Rango1a30 + Rango31a60 + Rango61a90 + RangoMas90;

    /// <summary>
    /// Moneda.
    /// </summary>
    public string Moneda { get; init; } = "MXN";
}

/// <summary>
/// Filtros para consultas de cartera.
/// </summary>
public class FiltrosCartera
{
    /// <summary>
    /// Solo facturas vencidas.
    /// </summary>
    public bool SoloVencidas { get; set; }

    /// <summary>
    /// Días mínimos vencido.
    /// </summary>
    public int? DiasVencidoMinimo { get; set; }

    /// <summary>
    /// Días máximos vencido.
    /// </summary>
    public int? DiasVencidoMaximo { get; set; }

    /// <summary>
    /// Filtrar por moneda.
    /// </summary>
    public int? Moneda { get; set; }

    /// <summary>
    /// Número máximo de resultados.
    /// </summary>
    public int Limite { get; set; } = 50;

    /// <summary>
    /// Filtrar por clave de cliente específico.
    /// </summary>
    public string? ClaveCliente { get; set; }

    /// <summary>
    /// Número de registros a omitir (para paginación).
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Campo por el cual ordenar.
    /// </summary>
    public string? OrdenarPor { get; set; }

    /// <summary>
    /// Dirección de ordenamiento (asc/desc).
    /// </summary>
    public string? Direccion { get; set; }
}

/// <summary>
/// Resultado paginado genérico.
/// </summary>
public class ResultadoPaginado<T>
{
    /// <summary>
    /// Items de la página actual.
    /// </summary>
    public required IReadOnlyList<T> Items { get; init; }

    /// <summary>
    /// Total de registros.
    /// </summary>
    public int Total { get; init; }

    /// <summary>
    /// Registros por página.
    /// </summary>
    public int Limite { get; init; }

    /// <summary>
    /// Offset actual.
    /// </summary>
    public int Offset { get; init; }

    /// <summary>
    /// Página actual (basada en 1).
    /// </summary>
    public int Pagina => Limite > 0 ? (Offset / Limite) + 1 : 1;

    /// <summary>
    /// Total de páginas.
    /// </summary>
    public int TotalPaginas => Limite > 0 ? (int)Math.Ceiling((double)Total / Limite) : 1;
}

/// <summary>
/// Cliente con saldo pendiente.
/// </summary>
public class ClienteConSaldo
{
    /// <summary>
    /// Clave del cliente.
    /// </summary>
    public required string Clave { get; init; }

    /// <summary>
    /// Nombre del cliente.
    /// </summary>
    public required string Nombre { get; init; }

    /// <summary>
    /// RFC del cliente.
    /// </summary>
    public string? Rfc { get; init; }

    /// <summary>
    /// Email del cliente.
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// Teléfono del cliente.
    /// </summary>
    public string? Telefono { get; init; }

    /// <summary>
    /// Saldo total pendiente.
    /// </summary>
    public decimal SaldoTotal { get; init; }

    /// <summary>
    /// Saldo vencido.
    /// </summary>
    public decimal SaldoVencido { get; init; }

    /// <summary>
    /// Número de facturas pendientes.
    /// </summary>
    public int FacturasPendientes { get; init; }

    /// <summary>
    /// Días de crédito configurados.
    /// </summary>
    public int DiasCredito { get; init; }

    /// <summary>
    /// Límite de crédito.
    /// </summary>
    public decimal LimiteCredito { get; init; }
}
