namespace CobranzaAgent.Core.Configuration;

/// <summary>
/// Configuración del caché de tablas descubiertas.
/// </summary>
public class CacheConfig
{
    /// <summary>
    /// Nested key under the agent section, bound separately from AgentConfig.
    /// </summary>
    public const string SectionName = "CobranzaAgent:Cache";
    
    /// <summary>
    /// Habilita o deshabilita el caché.
    /// </summary>
    public bool Enabled { get; set; } = true;
    
    /// <summary>
    /// Intervalo en minutos del escaneo para detectar cambios en la BD.
    /// Por defecto, 5 minutos.
    /// </summary>
    public int DetectionIntervalMinutes { get; set; } = 5;
    
    /// <summary>
    /// TTL por defecto en minutos para las entradas del caché.
    /// Por defecto, 5 minutos.
    /// </summary>
    public int DefaultTtlMinutes { get; set; } = 5;
    
    /// <summary>
    /// Intervalo de detección como TimeSpan.
    /// </summary>
    public TimeSpan DetectionInterval => TimeSpan.FromMinutes(DetectionIntervalMinutes);
    
    /// <summary>
    /// TTL por defecto como TimeSpan.
    /// </summary>
    public TimeSpan DefaultTtl => TimeSpan.FromMinutes(DefaultTtlMinutes);
}
