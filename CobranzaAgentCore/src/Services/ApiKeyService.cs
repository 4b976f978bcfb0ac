using System.Security.Cryptography;
using System.Text;
using CobranzaAgent.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Holds the agent's access key and checks keys sent by callers; the key is fixed once per
/// instance, so a generated key changes on each new instance.
/// </summary>
public class ApiKeyService
{
    private readonly AgentConfig _config;
    private readonly ILogger<ApiKeyService> _logger;
    private string? _apiKeyCache;

    public ApiKeyService(IOptions<AgentConfig> config, ILogger<ApiKeyService> logger)
    {
        _config = config.Value;
        _logger = logger;
    }

    /// <summary>
    /// Genera una nueva API key segura
    /// </summary>
    public static string GenerarApiKey()
    {
        // 32 random bytes give 44 Base64 characters; dropping the single '=' pad leaves 43.
        var bytes = new byte[32]; // 256 bits
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);

        // Convertir a Base64 URL-safe (sin caracteres especiales)
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    /// <summary>
    /// Obtiene o genera la API key para el agente
    /// </summary>
    public string ObtenerOGenerarApiKey()
    {
        // The first key resolved is kept, so later changes to the configuration are not seen by
        // this instance.
        if (_apiKeyCache != null)
        {
            return _apiKeyCache;
        }

        // Si hay API key configurada, usarla
        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            _apiKeyCache = _config.ApiKey;
            return _apiKeyCache;
        }

        // Si no hay API key, generar una automáticamente
        var nuevaApiKey = GenerarApiKey();
        // The generated key is logged at warning level so it can be copied into the configuration;
        // without that it would differ on the next start.
        _apiKeyCache = nuevaApiKey;

        _logger.LogWarning(
            "API Key no configurada. Se ha generado una nueva. Agrégala a appsettings.json: \"ApiKey\": \"{ApiKey}\"",
            nuevaApiKey);

        return _apiKeyCache;
    }

    /// <summary>
    /// Valida si una API key proporcionada es válida
    /// </summary>
    public bool ValidarApiKey(string? providedKey)
    {
        // Null or empty input is rejected before the comparison, which also stops an empty key
        // from ever being accepted.
        if (string.IsNullOrEmpty(providedKey))
        {
            return false;
        }

        var validKey = ObtenerOGenerarApiKey();

        // Comparación segura contra timing attacks
        var providedBytes = Encoding.UTF8.GetBytes(providedKey);
        var validBytes = Encoding.UTF8.GetBytes(validKey);

        // FixedTimeEquals returns false at once when lengths differ, so only the key length can
        // show in the timing.
        return CryptographicOperations.FixedTimeEquals(providedBytes, validBytes);
    }

    /// <summary>
    /// Indica si el usuario ha configurado una API key
    /// </summary>
    public bool TieneApiKeyConfigurada => !string.IsNullOrEmpty(_config.ApiKey);
}
