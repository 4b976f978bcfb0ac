using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Configuration;

/// <summary>
/// Configuración principal del CobranzaAgent.
/// </summary>
public class AgentConfig
{
    /// <summary>
    /// Configuration section key; the values below are the defaults when the section omits them.
    /// </summary>
    public const string SectionName = "CobranzaAgent";

    /// <summary>
    /// Puerto donde escucha el agente HTTP
    /// </summary>
    public int Puerto { get; set; } = 5000;

    /// <summary>
    /// API Key para autenticar peticiones.
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Indica si la ApiKey está cifrada
    /// </summary>
    public bool ApiKeyCifrada { get; set; }

    /// <summary>
    /// Lista de empresas (instancias Aspel) configuradas
    /// </summary>
    public List<EmpresaConfig> Empresas { get; set; } = new();

    /// <summary>
    /// Intervalo entre reintentos de conexión a BD (en segundos)
    /// </summary>
    public int IntervaloReintento { get; set; } = 60;

    /// <summary>
    /// Timeout para consultas SQL (en segundos)
    /// </summary>
    public int TimeoutConsulta { get; set; } = 30;

    /// <summary>
    /// Directorio donde buscar archivos Firebird de Aspel
    /// </summary>
    public string DirectorioAspel { get; set; }

    /// <summary>
    /// Nivel de logging: Debug, Information, Warning, Error
    /// </summary>
    public string NivelLog { get; set; } = "Information";

    /// <summary>
    /// Si está en true, muestra Swagger UI para pruebas
    /// </summary>
    public bool HabilitarSwagger { get; set; }

    /// <summary>
    /// Indica si las empresas han sido auto-detectadas
    /// </summary>
    public bool TieneEmpresasAutoDetectadas { get; set; }

    /// <summary>
    /// Busca una empresa por su ID
    /// </summary>
    public EmpresaConfig? ObtenerEmpresa(string empresaId)
    {
        // Matches either the Id or the formatted number, ignoring case, and returns the first hit,
        // so an Id equal to another company's formatted number shadows that company depending on
        // list order.
        return Empresas.FirstOrDefault(e => 
            e.Id.Equals(empresaId, StringComparison.OrdinalIgnoreCase) ||
            e.NumeroFormateado.Equals(empresaId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Obtiene todas las empresas activas
    /// </summary>
    public IEnumerable<EmpresaConfig> ObtenerEmpresasActivas()
    {
        // Deferred query: it reflects Empresas at enumeration time, so adding to the list while
        // enumerating throws.
        return Empresas.Where(e => e.Activa);
    }

    /// <summary>
    /// Registra una empresa detectada si aún no existe
    /// </summary>
    public void RegistrarEmpresaDetectada(string empresaId, MotorBd motor, string rutaArchivo, 
        string? servidor = null, string? baseDatos = null)
    {
        // Uses the same Id-or-number match as lookup, so a detected company never duplicates a
        // configured one under either key.
        var existente = ObtenerEmpresa(empresaId);
        if (existente != null)
            return;

        // Detected companies start active with a placeholder name built from the Id, e.g. "Empresa
        // 01".
        var nueva = new EmpresaConfig
        {
            Id = empresaId,
            Nombre = $"Empresa {empresaId}",
            Motor = motor,
            Activa = true,
            Conexion = new ConexionConfig
            {
                RutaArchivo = rutaArchivo,
                Servidor = servidor,
                BaseDatos = baseDatos
            }
        };

        // Mutates the shared list without locking, so concurrent registration can race.
        Empresas.Add(nueva);
    }
}
