namespace CobranzaAgent.Core.Interfaces;

/// <summary>Datos de un cliente con saldo en centavos = 0.</summary>
/// <param name="EmpresaId">Identificador de la empresa.</param>
/// <param name="Clave">Clave del cliente en CUENTASXCOBRAR.</param>
/// <param name="Nombre">Nombre del cliente.</param>
public record ZeroedClientInfo(string EmpresaId, string Clave, string Nombre);
