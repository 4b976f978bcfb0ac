namespace CobranzaAgent.Core.Models;

/// <summary>
/// Estado operativo de un cliente en el sistema.
/// </summary>
public enum StatusCliente
{
    /// <summary>Cliente activo para operaciones</summary>
    Activo = 0,
    /// <summary>Cliente dado de baja</summary>
    Baja = 1,
}
