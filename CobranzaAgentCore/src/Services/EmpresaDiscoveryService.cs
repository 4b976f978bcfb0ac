using System.Data;
using System.Data.Common;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;
using Dapper;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Servicio para detectar y validar empresas de ASPEL SAE.
/// </summary>
public class EmpresaDiscoveryService : IEmpresaDiscoveryService
{
    private readonly AgentConfig _config;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ICredentialService _credentialService;
    private readonly ILogger<EmpresaDiscoveryService> _logger;

    /// <summary>
    /// Rutas por defecto donde se instala ASPEL SAE.
    /// </summary>
    private static readonly string[] RutasAspelDefault =
    [
        @"C:\Program Files (x86)\Common Files\Aspel\Sistemas Aspel\SAE9.00",
        @"C:\Program Files\Common Files\Aspel\Sistemas Aspel\SAE9.00",
        @"C:\Aspel\SAE9.00"
    ];

    /// <summary>
    /// Crea una nueva instancia del servicio de descubrimiento de empresas.
    /// </summary>
    /// <param name="config">Configuración del agente con información de conexión.</param>
    /// <param name="connectionFactory">Fábrica de conexiones de base de datos.</param>
    /// <param name="credentialService">Servicio de gestión de credenciales (DPAPI).</param>
    /// <param name="logger">Logger para registrar eventos.</param>
    public EmpresaDiscoveryService(
        AgentConfig config,
        IDbConnectionFactory connectionFactory,
        ICredentialService credentialService,
        ILogger<EmpresaDiscoveryService> logger)
    {
        _config = config;
        _connectionFactory = connectionFactory;
        _credentialService = credentialService;
        _logger = logger;
    }

    /// <summary>
    /// Detecta empresas configuradas o las busca en el directorio de ASPEL SAE.
    /// </summary>
    /// <returns>Lista de empresas detectadas.</returns>
    public async Task<List<EmpresaDetectada>> DetectarEmpresasAsync()
    {
        var empresas = new List<EmpresaDetectada>();

        // Estrategia: 
        // 1. Usar configuración manual del usuario (si existe) - PRIORIDAD
        // 2. O intentar auto-detectar de ASPEL SAE instalado - AUTO-CONFIGURACIÓN

        // Opción 1: Usar configuración manual
        if (_config.Empresas.Any() && !_config.TieneEmpresasAutoDetectadas)
        {
            _logger.LogInformation("Usando {Count} empresas desde configuración manual", _config.Empresas.Count);
            
            foreach (var empresaConfig in _config.Empresas)
            {
                // Entries that fail their check come back as null and are skipped, so one bad
                // entry does not hide the others.
                var empresaDetectada = await DetectarDesdeConfigAsync(empresaConfig);
                if (empresaDetectada != null)
                {
                    empresas.Add(empresaDetectada);
                }
            }
            return empresas;
        }

        // Opción 2: Auto-detectar de ASPEL SAE instalado
        var rutaBase = _config.DirectorioAspel ?? BuscarRutaAspel();
        // Null or empty here means no configured directory existed and none of the default install
        // paths was found, so auto-detection yields an empty list rather than an error.
        if (string.IsNullOrEmpty(rutaBase))
        {
            _logger.LogWarning("No se encontró instalación de ASPEL SAE");
            return empresas;
        }

        _logger.LogInformation("Auto-detectando empresas en: {Ruta}", rutaBase);

        // Buscar carpetas de empresa (Empresa01, Empresa02, etc.)
        for (int i = 1; i <= 99; i++)
        {
            var empresaId = i.ToString("D2");
            // Folder and file names share the two-digit id, so for i = 7 the path is
            // rutaBase\Empresa07\Datos\SAE90EMPRE07.FDB; ToString("D2") is what keeps the leading
            // zero.
            var rutaEmpresa = Path.Combine(rutaBase, $"Empresa{empresaId}", "Datos", $"SAE90EMPRE{empresaId}.FDB");

            if (File.Exists(rutaEmpresa))
            {
                _logger.LogDebug("Encontrada empresa {Id} en {Ruta}", empresaId, rutaEmpresa);

                // The state is set to Conectada only because the file exists; no connection is
                // opened here, so ValidarConexionAsync is what actually proves access.
                var empresa = new EmpresaDetectada(
                    empresaId,
                    MotorBd.Firebird,
                    rutaEmpresa,
                    null,
                    null,
                    EstadoConexion.Conectada);

                empresas.Add(empresa);

                // Registrar en config para uso sin autenticación
                _config.RegistrarEmpresaDetectada(empresaId, MotorBd.Firebird, rutaEmpresa);
            }
        }

        if (empresas.Any())
        {
            // Set only when at least one company was found; once set, later calls skip the manual
            // branch even though Empresas is now filled, and the folders are scanned again.
            _config.TieneEmpresasAutoDetectadas = true;
            _logger.LogInformation("Auto-configuradas {Count} empresas ASPEL para uso inmediato", empresas.Count);
        }

        return empresas;
    }

    /// <summary>
    /// Valida la conexión a una empresa específica ejecutando un query de prueba.
    /// </summary>
    /// <param name="empresaId">Identificador de la empresa.</param>
    /// <returns>Resultado de la validación de conexión.</returns>
    public async Task<ResultadoConexion> ValidarConexionAsync(string empresaId)
    {
        var empresaConfig = _config.ObtenerEmpresa(empresaId);
        if (empresaConfig == null)
        {
            return new ResultadoConexion(
                Exitoso: false,
                Estado: EstadoConexion.Error,
                Mensaje: $"Empresa {empresaId} no está configurada");
        }

        try
        {
            using var connection = _connectionFactory.CrearConexion(empresaConfig);
            // The cast assumes the factory returns a DbConnection; OpenAsync is not available on
            // IDbConnection.
            await ((DbConnection)connection).OpenAsync();

            // Query simple para validar conexión
            // SAE 9.0 usa PARAM_DATOSEMP para información de empresa
            var dialect = _connectionFactory.ObtenerDialecto(empresaConfig.Motor);
            // The table name comes from the dialect and the company id rather than a literal,
            // because the name differs per engine and per company.
            var tablaEmpresa = dialect.TablaEmpresa("PARAM_DATOSEMP", empresaId);
            var sql = $"SELECT COUNT(*) FROM {tablaEmpresa}";

            // The count itself is discarded; the query only has to run without throwing to prove
            // the table is reachable.
            await connection.ExecuteScalarAsync<int>(sql);

            _logger.LogInformation("Conexión exitosa a empresa {Id}", empresaId);

            return new ResultadoConexion(
                Exitoso: true,
                Estado: EstadoConexion.Conectada,
                Mensaje: "Conexión establecida correctamente");
        }
        catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Credenciales inválidas para empresa {Id}: {Error}", empresaId, ex.Message);

            return new ResultadoConexion(
                Exitoso: false,
                Estado: EstadoConexion.RequiereCredenciales,
                Mensaje: "Se requieren credenciales válidas");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error conectando a empresa {Id}", empresaId);

            return new ResultadoConexion(
                Exitoso: false,
                Estado: EstadoConexion.Error,
                Mensaje: ex.Message);
        }
    }

    /// <summary>
    /// Obtiene el RFC de una empresa desde su base de datos.
    /// </summary>
    /// <param name="empresaId">Identificador de la empresa.</param>
    /// <returns>RFC de la empresa o null si no se puede obtener.</returns>
    public async Task<string?> ObtenerRfcEmpresaAsync(string empresaId)
    {
        var empresaConfig = _config.ObtenerEmpresa(empresaId);
        if (empresaConfig == null)
        {
            return null;
        }

        try
        {
            using var connection = _connectionFactory.CrearConexion(empresaConfig);
            await ((DbConnection)connection).OpenAsync();

            // SAE 9.0 almacena RFC en PARAM_DATOSEMP
            var dialect = _connectionFactory.ObtenerDialecto(empresaConfig.Motor);
            var tablaEmpresa = dialect.TablaEmpresa("PARAM_DATOSEMP", empresaId);
            var trimRfc = dialect.Trim("RFC");
            var sql = $"SELECT {trimRfc} FROM {tablaEmpresa}";

            // QueryFirstOrDefault returns null when the table has no rows, so an empty table and a
            // failure both end as null for the caller.
            return await connection.QueryFirstOrDefaultAsync<string>(sql);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo RFC de empresa {Id}", empresaId);
            return null;
        }
    }

    /// <summary>
    /// Obtiene todas las empresas configuradas y activas.
    /// </summary>
    /// <returns>Lista de empresas activas.</returns>
    public Task<List<Empresa>> ObtenerEmpresasAsync()
    {
        var empresas = _config.Empresas
            .Where(e => e.Activa)
            .Select(e => new Empresa
            {
                Id = e.Id,
                Rfc = e.Rfc ?? string.Empty,
                Motor = e.Motor,
                Activa = e.Activa,
                RutaBaseDatos = e.Motor == MotorBd.Firebird
                    ? e.Conexion.RutaArchivo
                    : $"{e.Conexion.Servidor}/{e.Conexion.BaseDatos}"
            })
            .ToList();

        return Task.FromResult(empresas);
    }

    /// <summary>
    /// Obtiene una empresa específica por su identificador.
    /// </summary>
    /// <param name="empresaId">Identificador de la empresa.</param>
    /// <returns>Empresa encontrada o null si no existe.</returns>
    public Task<Empresa?> ObtenerEmpresaAsync(string empresaId)
    {
        var config = _config.ObtenerEmpresa(empresaId);
        if (config == null)
        {
            return Task.FromResult<Empresa?>(null);
        }

        var empresa = new Empresa
        {
            Id = config.Id,
            Rfc = config.Rfc ?? string.Empty,
            Motor = config.Motor,
            Activa = config.Activa,
            RutaBaseDatos = config.Motor == MotorBd.Firebird
                ? config.Conexion.RutaArchivo
                : $"{config.Conexion.Servidor}/{config.Conexion.BaseDatos}"
        };

        return Task.FromResult<Empresa?>(empresa);
    }

    /// <summary>
    /// Busca la ruta de instalación de ASPEL SAE en las ubicaciones por defecto.
    /// </summary>
    /// <returns>Ruta de instalación o null si no se encuentra.</returns>
    private string? BuscarRutaAspel()
    {
        foreach (var ruta in RutasAspelDefault)
        {
            if (Directory.Exists(ruta))
            {
                _logger.LogDebug("Encontrada instalación ASPEL en: {Ruta}", ruta);
                return ruta;
            }
        }
        return null;
    }

    /// <summary>
    /// Detecta una empresa usando los datos proporcionados en la configuración.
    /// </summary>
    /// <param name="config">Configuración de la empresa.</param>
    /// <returns>Empresa detectada o null si hay error.</returns>
    private Task<EmpresaDetectada?> DetectarDesdeConfigAsync(EmpresaConfig config)
    {
        try
        {
            // Verificar que el archivo exista (en Firebird)
            if (config.Motor == MotorBd.Firebird)
            {
                // Only Firebird entries are checked on disk; entries for other engines are
                // accepted without any connection attempt.
                if (string.IsNullOrEmpty(config.Conexion.RutaArchivo) || !File.Exists(config.Conexion.RutaArchivo))
                {
                    _logger.LogWarning("Archivo no encontrado para empresa {Id}: {Ruta}", config.Id, config.Conexion.RutaArchivo);
                    return Task.FromResult<EmpresaDetectada?>(null);
                }
            }

            return Task.FromResult<EmpresaDetectada?>(new EmpresaDetectada(
                config.Id,
                config.Motor,
                config.Conexion.RutaArchivo,
                config.Conexion.Servidor,
                config.Conexion.BaseDatos,
                EstadoConexion.Conectada));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detectando empresa {Id}", config.Id);
            return Task.FromResult<EmpresaDetectada?>(null);
        }
    }
}
