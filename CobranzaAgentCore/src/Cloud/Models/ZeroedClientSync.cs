namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>Cliente que introdujo algún abono y ahora está en saldo positivo, candidato a ser disparado cuando su saldo vuelva a 0.</summary>
public record ZeroedClientSync
{
    /// <summary>Clave del cliente en CUENTASXCOBRAR.</summary>
    public required string Clave { get; init; }

    /// <summary>Nombre del cliente.</summary>
    public required string Nombre { get; init; }

    /// <summary>Marca UTC del último ciclo en el que el cliente estuvo en saldo positivo.</summary>
    public required DateTime LastNonZeroSyncUtc { get; init; }
}
