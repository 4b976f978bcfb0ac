namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Resultado de una detección de cambios: solo las empresas con algún cambio.
/// </summary>
public record ChangeDetectionResult(IReadOnlyList<EmpresaChanges> EmpresasConCambios, DateTime DetectedAtUtc);

/// <summary>
/// Cambios de facturas de una empresa respecto al snapshot anterior.
/// </summary>
public record EmpresaChanges(
    string EmpresaId,
    int NuevasFacturas,
    int FacturasModificadas,
    int FacturasEliminadas,
    IReadOnlyList<string> ClientesAfectados)
{
    public bool HasChanges => NuevasFacturas > 0 || FacturasModificadas > 0 || FacturasEliminadas > 0;
}
