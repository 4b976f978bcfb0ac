using CobranzaAgent.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Valida la configuración de seguridad del agente.
/// </summary>
public class SecurityValidator
{
    private readonly ILogger<SecurityValidator> _logger;
    /// <summary>
    /// Entries are matched by substring, so "TEST", "DEMO" and "PRUEBA" flag any RFC containing
    /// those words, not only exact matches.
    /// </summary>
    private static readonly string[] RfcsGenericosAdvertencia = new[]
    {
        "XAXX010101000",  // RFC genérico para público en general
        "XEXX010101000",  // RFC genérico para extranjeros
        "AAA010101AAA",    // RFC de prueba SAT
        "TEST",            // Contiene TEST
        "DEMO",            // Contiene DEMO
        "PRUEBA"           // Contiene PRUEBA
    };

    /// <summary>
    /// Inicializa una nueva instancia de SecurityValidator.
    /// </summary>
    /// <param name="logger">Logger para registrar eventos de seguridad.</param>
    public SecurityValidator(ILogger<SecurityValidator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Valida la configuración completa del agente.
    /// </summary>
    /// <param name="config">Configuración del agente.</param>
    /// <returns>Resultado de la validación.</returns>
    public SecurityValidationResult ValidarConfiguracion(AgentConfig config)
    {
        var result = new SecurityValidationResult();

        // Validar API Key
        if (string.IsNullOrEmpty(config.ApiKey))
        {
            result.Advertencias.Add("API Key no configurada. Se generará una automáticamente.");
            _logger.LogWarning("API Key no configurada - se generará automáticamente");
        }
        else if (config.ApiKey.Length < 16)
        {
            result.Advertencias.Add("API Key demasiado corta. Se recomienda mínimo 32 caracteres.");
            _logger.LogWarning("API Key configurada es muy corta ({Length} chars)", config.ApiKey.Length);
        }

        // Validar swagger en producción
        if (config.HabilitarSwagger)
        {
            result.Advertencias.Add("Swagger está habilitado. Desactivar en producción.");
        }

        // Validar empresas con RFCs de prueba
        foreach (var empresa in config.Empresas)
        {
            ValidarEmpresa(empresa, result);
        }

        // Nothing in this class adds to Errores, so every finding here is a warning and EsValido
        // stays true.
        result.EsValido = result.Errores.Count == 0;
        return result;
    }

    /// <summary>
    /// Valida una empresa individual y sus datos de conexión.
    /// </summary>
    /// <param name="empresa">Configuración de la empresa a validar.</param>
    /// <param name="result">Resultado de validación donde se agregarán errores o advertencias.</param>
    public void ValidarEmpresa(EmpresaConfig empresa, SecurityValidationResult result)
    {
        // Advertir sobre RFCs de prueba conocidos
        if (!string.IsNullOrEmpty(empresa.Rfc))
        {
            // Upper-casing first makes the check case-insensitive, because every entry in the list
            // is upper case.
            var rfcUpper = empresa.Rfc.ToUpperInvariant();
            foreach (var rfcGenerico in RfcsGenericosAdvertencia)
            {
                if (rfcUpper.Contains(rfcGenerico))
                {
                    result.Advertencias.Add(
                        $"Empresa {empresa.Id}: RFC '{empresa.Rfc}' parece ser de prueba/demo.");
                    _logger.LogWarning("Empresa {EmpresaId} tiene RFC genérico/de prueba: {Rfc}",
                        empresa.Id, empresa.Rfc);
                    // Stops after the first match so one RFC adds at most one warning.
                    break;
                }
            }
        }

        // Verificar que credenciales no estén en plain text en config
        if (!string.IsNullOrEmpty(empresa.Conexion.PasswordCifrado))
        {
            // Verificar si parece estar cifrado (debe ser base64 largo)
            if (!LuceComoCifrado(empresa.Conexion.PasswordCifrado))
            {
                result.Advertencias.Add($"Empresa {empresa.Id}: El password no parece estar cifrado con DPAPI.");
                _logger.LogWarning("Empresa {EmpresaId} puede tener password sin cifrar", empresa.Id);
            }
        }
    }

    /// <summary>
    /// Verifica si un valor parece estar cifrado con DPAPI (base64, mínimo 50 caracteres).
    /// </summary>
    /// <param name="valor">Valor a verificar.</param>
    /// <returns>True si parece estar cifrado.</returns>
    private static bool LuceComoCifrado(string? valor)
    {
        if (string.IsNullOrEmpty(valor))
            return true; // Vacío es OK

        // El valor cifrado será base64 + DPAPI, por lo que debe ser muy largo
        if (valor.Length < 50)
            return false;

        // Verificar que sea base64 válido
        try
        {
            // Only the base64 format is checked, not the content; any long valid base64 text
            // passes as encrypted.
            _ = Convert.FromBase64String(valor);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verifica si un RFC es genérico/de prueba.
    /// </summary>
    /// <param name="rfc">RFC a verificar.</param>
    /// <returns>True si es RFC de prueba.</returns>
    public bool EsRfcDePrueba(string? rfc)
    {
        if (string.IsNullOrEmpty(rfc))
            return false;

        var rfcUpper = rfc.ToUpperInvariant();
        return RfcsGenericosAdvertencia.Any(r => rfcUpper.Contains(r));
    }
}

/// <summary>
/// Resultado de validación de seguridad.
/// </summary>
public class SecurityValidationResult
{
    /// <summary>
    /// Indica si la validación pasó sin errores fatales.
    /// </summary>
    public bool EsValido { get; set; } = true;

    /// <summary>
    /// Lista de errores encontrados que impiden el funcionamiento.
    /// </summary>
    public List<string> Errores { get; } = new();

    /// <summary>
    /// Lista de advertencias de seguridad (no bloquean el funcionamiento).
    /// </summary>
    public List<string> Advertencias { get; } = new();

    /// <summary>
    /// Indica si hay advertencias de seguridad.
    /// </summary>
    public bool TieneAdvertencias => Advertencias.Count > 0;
}
