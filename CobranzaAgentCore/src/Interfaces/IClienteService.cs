using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Servicio para consultar clientes de empresas CobranzaSoft.
/// </summary>
public interface IClienteService
{
    /// <summary>
    /// Obtiene clientes con saldo mayor a 0.
    /// </summary>
    /// <param name="empresaId">ID de la empresa</param>
    /// <param name="limite">Máximo de registros (null para todos). Default 50.</param>
    /// <param name="offset">Registros a saltar (para paginación)</param>
    /// <param name="ordenarPor">Campo de ordenación</param>
    /// <param name="direccion">ASC o DESC</param>
    Task<ResultadoPaginado<ClienteConSaldo>> ObtenerClientesConSaldoAsync(
        string empresaId,
        int? limite = 50,
        int? offset = 0,
        string? ordenarPor = null,
        string? direccion = null);

    /// <summary>
    /// Obtiene un cliente por su clave.
    /// </summary>
    Task<Cliente?> ObtenerClienteAsync(string empresaId, string claveCliente);

    /// <summary>
    /// Busca clientes por nombre o RFC.
    /// </summary>
    Task<List<ClienteConSaldo>> BuscarClientesAsync(string empresaId, string termino, int limite = 20);
}
