using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Servicio para descubrir y validar empresas CobranzaSoft.
/// </summary>
public interface IEmpresaDiscoveryService
{
    /// <summary>
    /// Detecta empresas automáticamente buscando en rutas conocidas.
    /// </summary>
    Task<List<EmpresaDetectada>> DetectarEmpresasAsync();

    /// <summary>
    /// Valida que la conexión a una empresa funcione correctamente.
    /// </summary>
    Task<ResultadoConexion> ValidarConexionAsync(string empresaId);

    /// <summary>
    /// Obtiene el RFC de una empresa desde su base de datos.
    /// </summary>
    Task<string?> ObtenerRfcEmpresaAsync(string empresaId);

    /// <summary>
    /// Obtiene todas las empresas configuradas.
    /// </summary>
    Task<List<Empresa>> ObtenerEmpresasAsync();

    /// <summary>
    /// Obtiene una empresa por su ID.
    /// </summary>
    Task<Empresa?> ObtenerEmpresaAsync(string empresaId);
}
