namespace CobranzaAgent.Core.Models;

/// <summary>
/// Representa un cliente.
/// </summary>
public class Cliente
{
    /// <summary>
    /// Clave única del cliente (CLAVE en CLIE).
    /// </summary>
    public required string Clave { get; init; }

    /// <summary>
    /// Nombre o razón social del cliente (NOMBRE en CLIE).
    /// </summary>
    public required string Nombre { get; init; }

    /// <summary>
    /// RFC del cliente (RFC en CLIE).
    /// </summary>
    public string? Rfc { get; init; }

    /// <summary>
    /// Email del cliente. Puede contener múltiples emails separados por ';' (EMAIL en CLIE).
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// Teléfono principal (TELEFONO en CLIE).
    /// </summary>
    public string? Telefono { get; init; }

    /// <summary>
    /// Celular (CELULAR en CLIE).
    /// </summary>
    public string? Celular { get; init; }

    /// <summary>
    /// Persona de contacto (CONTACTO en CLIE).
    /// </summary>
    public string? Contacto { get; init; }

    /// <summary>
    /// Límite de crédito del cliente (LIMITE_CRE en CLIE).
    /// </summary>
    public decimal LimiteCredito { get; init; }

    /// <summary>
    /// Días de crédito otorgados (DIAS_CRE en CLIE).
    /// </summary>
    public int DiasCredito { get; init; }

    /// <summary>
    /// Estado del cliente (STATUS en CLIE): 'A' = Activo, 'B' = Baja.
    /// </summary>
    public StatusCliente Status { get; init; }

    /// <summary>
    /// Obtiene la lista de emails del cliente.
    /// El campo EMAIL puede contener múltiples emails separados por ';'.
    /// </summary>
    /// <returns>Lista de emails válidos.</returns>
    public IReadOnlyList<string> ObtenerEmails()
    {
        // A null, empty or whitespace-only field gives an empty list and never null.
        if (string.IsNullOrWhiteSpace(Email))
            return [];

        return Email
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .ToList();
    }
}
