namespace CobranzaAgent.Core.Models;

/// <summary>
/// Movimiento de cliente: CARGO (Factura) o ABONO (Pago/NC).
/// Corresponde al campo TIPO_MVTO en tabla CLIENTES.
/// </summary>
public enum TipoMovimiento
{
    /// <summary>Cargo/Factura (TIPO_MVTO = 'CARGO')</summary>
    Cargo = 0,
    /// <summary>Abono/Pago (TIPO_MVTO = 'ABONO')</summary>
    Abono = 1,
}
