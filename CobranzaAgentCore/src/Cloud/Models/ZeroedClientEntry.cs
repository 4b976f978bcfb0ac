namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>Entrada persistida en la cola de clientes abonados pendientes de ACK.</summary>
public record ZeroedClientEntry
{
    /// <summary>Clave del cliente en CUENTASXCOBRAR.</summary>
    public required string Clave { get; init; }

    /// <summary>Nombre del cliente.</summary>
    public required string Nombre { get; init; }

    /// <summary>Marca UTC del momento en el que se detectó que el cliente pasó a saldo 0.</summary>
    public required DateTime DetectedAtUtc { get; init; }

    /// <summary>Identificador de la empresa a la que pertenece el cliente.</summary>
    public required string EmpresaId { get; init; }
}
