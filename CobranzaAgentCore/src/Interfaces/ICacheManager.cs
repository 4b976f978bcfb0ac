namespace CobranzaAgent.Core.Interfaces;

/// <summary>
/// Abstracción del administrador de caché de caja.
/// </summary>
public interface ICacheManager
{
    /// <summary>Invalida caché de caja para las empresas indicadas</summary>
    void InvalidateForEmpresas(IEnumerable<string> empresaIds);

    /// <summary>Invalida todo el caché de caja de todas las empresas</summary>
    void InvalidateAll();

    /// <summary>Indica si el caché está habilitado en la configuración</summary>
    bool IsEnabled { get; }
}
