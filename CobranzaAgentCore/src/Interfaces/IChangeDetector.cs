namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Detecta cambios incrementales entre meta (snapshot) y cosecha en CobranzaSoft.
/// 
/// Estrategia:
/// 1) Guardar snapshot local del meta (ligero, no pesado)
/// 2) Comparar con tablas de cosecha
/// 3) CobranzaCloud nunca hace full scan frecuente
/// </summary>
public interface IChangeDetector
{
    /// <summary>
    /// Detecta cambios en todas las empresas comparando snapshot vs cosecha.
    /// </summary>
    Task<ChangeDetectionResult> DetectChangesAsync(CancellationToken ct = default);

    /// <summary>
    /// Actualiza el snapshot de una empresa (llamar después de sync exitoso).
    /// </summary>
    Task RefreshSnapshotAsync(string empresaId, CancellationToken ct = default);
}
