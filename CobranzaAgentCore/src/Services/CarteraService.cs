/*
 * Reads accounts-receivable figures for a configured company through Dapper, building each SQL
 * string from the dialect that the connection factory returns for the company's engine. Each query
 * method first resolves the company with ObtenerEmpresaConfig, then names that company's CUEN_M
 * and CUEN_DET tables. An open invoice is a CUEN_M row with TIPO_MOV 'C' and STATUS 'A'. Its
 * balance is IMPORTE minus the summed CUEN_DET 'A' movements that share its trimmed client key and
 * reference. ObtenerCarteraVencidaAsync and ObtenerCarteraClienteAsync hand the invoice listing to
 * ObtenerFacturasPendientesAsync, while the summary and aging methods aggregate in one query each.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Extensions.Logging;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Infrastructure;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Servicio para consulta de cartera de cuentas por cobrar
/// </summary>
public class CarteraService : ICarteraService
{
    /// <summary>
    /// Holds the company configurations; every query method looks its company up here through
    /// ObtenerEmpresaConfig.
    /// </summary>
    private readonly AgentConfig _config;
    /// <summary>
    /// Supplies both the SQL dialect for an engine and the connection for a company, so the text
    /// and the connection always match one engine.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger<CarteraService> _logger;

    public CarteraService(
        AgentConfig config,
        IDbConnectionFactory connectionFactory,
        ILogger<CarteraService> logger)
    {
        _config = config;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene el resumen ejecutivo de cartera
    /// </summary>
    public async Task<CarteraResumen> ObtenerResumenAsync(string empresaId, int? moneda = null)
    {
        // Throws InvalidOperationException for an unknown company before any SQL is built or any
        // connection is opened.
        var empresa = ObtenerEmpresaConfig(empresaId);
        var dialect = _connectionFactory.ObtenerDialecto(empresa.Motor);

        var tablaCliente = dialect.TablaEmpresa("CLIE", empresaId);
        var tablaCuenta = dialect.TablaEmpresa("CUEN_M", empresaId);
        var tablaDetalle = dialect.TablaEmpresa("CUEN_DET", empresaId);

        // Subquery para saber cuánto se ha pagado de cada factura
        var filtroMoneda = moneda.HasValue ? "AND m.NUM_MONED = @Moneda" : "";

        // Only rows whose open balance is above 0.01 are counted, so fully paid invoices and
        // rounding leftovers drop out: IMPORTE 1000 with 999.995 paid leaves 0.005 and is
        // excluded. Overdue means the dialect's day difference between today and FECHA_VENC is
        // positive. A due date of today gives 0, so that invoice counts as por vencer.
        var sql = $@"
            SELECT
                COUNT(DISTINCT {dialect.Trim("m.NO_FACTURA")}) AS TotalFacturas,
                COUNT(DISTINCT {dialect.Trim("m.CVE_CLIE")}) AS ClientesConSaldo,
                COALESCE(SUM(m.IMPORTE - COALESCE(pagos.total_pagado, 0)), 0) AS TotalCartera,
                COALESCE(SUM(
                    CASE WHEN {dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} > 0
                    THEN m.IMPORTE - COALESCE(pagos.total_pagado, 0)
                    ELSE 0 END
                ), 0) AS CarteraVencida,
                COALESCE(SUM(
                    CASE WHEN {dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} <= 0
                    THEN m.IMPORTE - COALESCE(pagos.total_pagado, 0)
                    ELSE 0 END
                ), 0) AS CarteraPorVencer,
                COUNT(CASE WHEN {dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} > 0 THEN 1 END) AS FacturasVencidas
            FROM {tablaCuenta} m
            LEFT JOIN (
                SELECT
                    {dialect.Trim("CVE_CLIE")} AS cve_clie,
                    {dialect.Trim("REFER")} AS refer,
                    SUM(IMPORTE) AS total_pagado
                FROM {tablaDetalle}
                WHERE {dialect.Trim("TIPO_MOV")} = 'A'
                GROUP BY {dialect.Trim("CVE_CLIE")}, {dialect.Trim("REFER")}
            ) pagos ON {dialect.Trim("m.CVE_CLIE")} = pagos.cve_clie
                   AND {dialect.Trim("m.REFER")} = pagos.refer
            WHERE {dialect.Trim("m.TIPO_MOV")} = 'C'
              AND {dialect.Trim("m.STATUS")} = 'A'
              AND m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01
              {filtroMoneda}";

        using var connection = _connectionFactory.CrearConexion(empresa);
        // The cast lets the open be awaited; it throws InvalidCastException if the factory's
        // connection is not a DbConnection.
        await ((DbConnection)connection).OpenAsync();

        // Writes the full generated SQL at Debug level, so the exact text per engine can be
        // inspected.
        _logger.LogDebug("SQL ObtenerResumenAsync para empresa {EmpresaId}:\n{Sql}", empresaId, sql);

        // Moneda is always passed, but it is only referenced when filtroMoneda added the
        // condition.
        var result = await connection.QueryFirstOrDefaultAsync(sql, new { Moneda = moneda });
        // Dapper returns the untyped row as an IDictionary keyed by the aliases as the engine
        // returns them: upper case on Firebird, as written on SQL Server, so the keys are matched
        // ignoring case. With no row, an empty dictionary makes every TryGetValue miss, so each
        // field gets the converter's value for null.
        IDictionary<string, object> fila = result != null
            ? new Dictionary<string, object>((IDictionary<string, object>)result, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>();

        // Moneda maps 1 to MXN and 2 to USD; null or any other code is labelled MXN.
        return new CarteraResumen
        {
            TotalFacturas = DbTypeConverter.ToInt32(fila.TryGetValue("TOTALFACTURAS", out var totalFacturas) ? totalFacturas : null),
            ClientesConSaldo = DbTypeConverter.ToInt32(fila.TryGetValue("CLIENTESCONSALDO", out var clientesConSaldo) ? clientesConSaldo : null),
            TotalCartera = DbTypeConverter.ToDecimal(fila.TryGetValue("TOTALCARTERA", out var totalCartera) ? totalCartera : null),
            CarteraVencida = DbTypeConverter.ToDecimal(fila.TryGetValue("CARTERAVENCIDA", out var carteraVencida) ? carteraVencida : null),
            CarteraPorVencer = DbTypeConverter.ToDecimal(fila.TryGetValue("CARTERAPORVENCER", out var carteraPorVencer) ? carteraPorVencer : null),
            FacturasVencidas = DbTypeConverter.ToInt32(fila.TryGetValue("FACTURASVENCIDAS", out var facturasVencidas) ? facturasVencidas : null),
            Moneda = moneda == 1 ? "MXN" : moneda == 2 ? "USD" : "MXN"
        };
    }

    /// <summary>
    /// Obtiene la cartera vencida con filtros opcionales
    /// </summary>
    public async Task<ResultadoPaginado<Factura>> ObtenerCarteraVencidaAsync(
        string empresaId,
        FiltrosCartera? filtros = null)
    {
        // A null filter gets a fresh default; a filter passed in by the caller has its
        // SoloVencidas flag set to true and keeps it after the call.
        filtros ??= new FiltrosCartera();
        filtros.SoloVencidas = true;
        return await ObtenerFacturasPendientesAsync(empresaId, filtros);
    }

    /// <summary>
    /// Obtiene facturas pendientes con filtros
    /// </summary>
    public async Task<ResultadoPaginado<Factura>> ObtenerFacturasPendientesAsync(
        string empresaId,
        FiltrosCartera? filtros = null)
    {
        // With no filters, only the base conditions apply, paging uses FiltrosCartera's default
        // Limite and Offset, and sorting falls to the default below.
        filtros ??= new FiltrosCartera();

        var empresa = ObtenerEmpresaConfig(empresaId);
        var dialect = _connectionFactory.ObtenerDialecto(empresa.Motor);

        var tablaCuenta = dialect.TablaEmpresa("CUEN_M", empresaId);
        var tablaDetalle = dialect.TablaEmpresa("CUEN_DET", empresaId);

        // Construir filtros WHERE
        var condiciones = new List<string>
        {
            $"{dialect.Trim("m.TIPO_MOV")} = 'C'",
            $"{dialect.Trim("m.STATUS")} = 'A'"
        };

        // Parameters are added only for filters that are present, so every @name in the WHERE list
        // has a matching value. The same object serves the count query and the page query.
        var parametros = new DynamicParameters();

        if (filtros.Moneda.HasValue)
        {
            condiciones.Add("m.NUM_MONED = @Moneda");
            parametros.Add("Moneda", filtros.Moneda.Value);
        }

        if (!string.IsNullOrEmpty(filtros.ClaveCliente))
        {
            condiciones.Add($"{dialect.Trim("m.CVE_CLIE")} = @ClaveCliente");
            // The key is trimmed to match the column, which is also compared trimmed, so
            // surrounding blanks on either side are ignored.
            parametros.Add("ClaveCliente", filtros.ClaveCliente.Trim());
        }

        // This is the flag ObtenerCarteraVencidaAsync forces on; it keeps only rows with a
        // positive day difference.
        if (filtros.SoloVencidas)
        {
            condiciones.Add($"{dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} > 0");
        }

        // The minimum and maximum bounds are inclusive and independent. Minimum 31 with maximum 60
        // keeps invoices 31 through 60 days past due.
        if (filtros.DiasVencidoMinimo.HasValue)
        {
            condiciones.Add($"{dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} >= @DiasMin");
            parametros.Add("DiasMin", filtros.DiasVencidoMinimo.Value);
        }

        if (filtros.DiasVencidoMaximo.HasValue)
        {
            condiciones.Add($"{dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} <= @DiasMax");
            parametros.Add("DiasMax", filtros.DiasVencidoMaximo.Value);
        }

        // The conditions are joined with AND and always include at least the TIPO_MOV and STATUS
        // tests, so the WHERE clause is never empty.
        var where = string.Join(" AND ", condiciones);

        // The aliases match Factura's property names so Dapper can map each row. Pagado is 0 when
        // no payments match the invoice's client and reference.
        var sql = $@"
            SELECT
                {dialect.Trim("m.CVE_CLIE")} AS ClaveCliente,
                {dialect.Trim("m.NO_FACTURA")} AS NoFactura,
                m.IMPORTE AS Cargo,
                m.FECHA_APLI AS FechaFactura,
                m.FECHA_VENC AS FechaVencimiento,
                m.NUM_MONED AS Moneda,
                {dialect.Trim("m.REFER")} AS Referencia,
                COALESCE(pagos.total_pagado, 0) AS Pagado
            FROM {tablaCuenta} m
            LEFT JOIN (
                SELECT
                    {dialect.Trim("CVE_CLIE")} AS cve_clie,
                    {dialect.Trim("REFER")} AS refer,
                    SUM(IMPORTE) AS total_pagado
                FROM {tablaDetalle}
                WHERE {dialect.Trim("TIPO_MOV")} = 'A'
                GROUP BY {dialect.Trim("CVE_CLIE")}, {dialect.Trim("REFER")}
            ) pagos ON {dialect.Trim("m.CVE_CLIE")} = pagos.cve_clie
                   AND {dialect.Trim("m.REFER")} = pagos.refer
            WHERE {where}
              AND m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01";

        // The count wraps the unsorted, unpaged query, so Total is every matching invoice while
        // Items holds only the requested page.
        var sqlCount = $"SELECT COUNT(*) FROM ({sql}) sub";

        // Ordenar
        var orden = filtros.OrdenarPor?.ToLowerInvariant() switch
        {
            "factura" => "NoFactura",
            "cliente" => "ClaveCliente",
            "saldo" => "(m.IMPORTE - COALESCE(pagos.total_pagado, 0))",
            "fecha" => "FechaFactura",
            _ => dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC") ?? ""
        };

        // Only "asc" in any letter case sorts ascending; null or any other value gives DESC.
        var direccion = filtros.Direccion?.ToUpperInvariant() == "ASC" ? "ASC" : "DESC";

        // Para SQL Server, la paginación requiere ORDER BY antes del OFFSET FETCH
        // Para Firebird, el ORDER BY va al final
        string sqlFinal;
        // Any engine other than SqlServer takes the Firebird branch.
        if (empresa.Motor == MotorBd.SqlServer)
        {
            // SQL Server: ORDER BY dentro del SQL original, luego paginar
            sqlFinal = $@"{sql}
                ORDER BY {orden} {direccion}
                {dialect.Paginar(filtros.Limite, filtros.Offset)}";
        }
        else
        {
            // Firebird: insertar FIRST/SKIP después del SELECT, ORDER BY al final
            var paginacion = dialect.Paginar(filtros.Limite, filtros.Offset);
            // With a count of 1, Replace touches only the first SELECT in the text. That is the
            // outer query, so the payments subquery keeps its own SELECT unchanged.
            var regexSelect = new System.Text.RegularExpressions.Regex("SELECT");
            var sqlConPaginacion = regexSelect.Replace(sql, "SELECT " + paginacion, 1);
            // ORDER BY is appended after the inner WHERE, so it sorts the whole outer query. The
            // count query is built earlier from sql and is not affected.
            sqlFinal = sqlConPaginacion + " ORDER BY " + orden + " " + direccion;
        }

        using var connection = _connectionFactory.CrearConexion(empresa);
        await ((DbConnection)connection).OpenAsync();

        _logger.LogDebug("SQL ObtenerFacturasPendientesAsync para empresa {EmpresaId}:\n{Sql}", empresaId, sqlFinal);

        // Runs before the page query on the same open connection and with the same parameters.
        var total = await connection.ExecuteScalarAsync<int>(sqlCount, parametros);
        _logger.LogDebug("Total facturas encontradas: {Total}", total);

        var facturas = await connection.QueryAsync<Factura>(sqlFinal, parametros);

        _logger.LogDebug("Facturas recuperadas: {Count}", facturas.Count());

        return new ResultadoPaginado<Factura>
        {
            Items = facturas.ToList(),
            Total = total,
            Limite = filtros.Limite,
            Offset = filtros.Offset
        };
    }

    /// <summary>
    /// Obtiene el estado de cuenta de un cliente
    /// </summary>
    public async Task<CarteraCliente?> ObtenerCarteraClienteAsync(
        string empresaId,
        string claveCliente,
        int? moneda = null)
    {
        var empresa = ObtenerEmpresaConfig(empresaId);
        var dialect = _connectionFactory.ObtenerDialecto(empresa.Motor);

        var tablaCliente = dialect.TablaEmpresa("CLIE", empresaId);
        var tablaCuenta = dialect.TablaEmpresa("CUEN_M", empresaId);
        var tablaDetalle = dialect.TablaEmpresa("CUEN_DET", empresaId);

        // Obtener datos del cliente
        var sqlCliente = $@"
            SELECT
                {dialect.Trim("CLAVE")} AS ""Clave"",
                {dialect.Trim("NOMBRE")} AS ""Nombre"",
                {dialect.Trim("RFC")} AS ""Rfc"",
                EMAILPRED AS ""Email"",
                TELEFONO AS ""Telefono"",
                LIMCRED AS ""LimiteCredito"",
                DIASCRED AS ""DiasCredito"",
                STATUS AS ""StatusChar""
            FROM {tablaCliente}
            WHERE {dialect.Trim("CLAVE")} = @ClaveCliente";

        using var connection = _connectionFactory.CrearConexion(empresa);
        await ((DbConnection)connection).OpenAsync();

        _logger.LogDebug("SQL ObtenerCarteraClienteAsync para cliente {ClaveCliente}:\n{Sql}", claveCliente, sqlCliente);

        var clienteResult = await connection.QueryFirstOrDefaultAsync(sqlCliente, new { ClaveCliente = claveCliente.Trim() });

        // An unknown client returns null without querying invoices, so callers must handle a
        // missing client separately from one with no debt.
        if (clienteResult == null)
        {
            _logger.LogWarning("Cliente {ClaveCliente} no encontrado en empresa {EmpresaId}", claveCliente, empresaId);
            return null;
        }

        _logger.LogDebug("Cliente encontrado: {Nombre}", (string)clienteResult.Nombre);

        var cliente = new Cliente
        {
            Clave = DbTypeConverter.ToStringRequired(clienteResult.Clave, claveCliente),
            Nombre = DbTypeConverter.ToStringRequired(clienteResult.Nombre, string.Empty),
            Rfc = DbTypeConverter.ToString(clienteResult.Rfc),
            Email = DbTypeConverter.ToString(clienteResult.Email),
            Telefono = DbTypeConverter.ToString(clienteResult.Telefono),
            Celular = null,
            Contacto = null,
            LimiteCredito = DbTypeConverter.ToDecimal(clienteResult.LimiteCredito),
            DiasCredito = DbTypeConverter.ToInt32(clienteResult.DiasCredito),
            Status = DbTypeConverter.ToString(clienteResult.StatusChar) == "A" ? StatusCliente.Activo : StatusCliente.Baja
        };

        // Obtener facturas pendientes
        var filtros = new FiltrosCartera
        {
            ClaveCliente = claveCliente,
            Moneda = moneda,
            Limite = 1000 // Todas las facturas del cliente
        };

        // This opens a second connection while the first one is still open, since the first is
        // disposed only when this method returns.
        var facturas = await ObtenerFacturasPendientesAsync(empresaId, filtros);

        // Both totals are summed from the returned page only, so with more than 1000 open invoices
        // they cover just the first 1000 in the default overdue order.
        return new CarteraCliente
        {
            Cliente = cliente,
            SaldoTotal = facturas.Items.Sum(f => f.Saldo),
            SaldoVencido = facturas.Items.Where(f => f.EstaVencida).Sum(f => f.Saldo),
            Facturas = facturas.Items
        };
    }

    /// <summary>
    /// Obtiene análisis de antigüedad de saldos
    /// </summary>
    public async Task<AnalisisAntiguedad> ObtenerAnalisisAntiguedadAsync(
        string empresaId,
        int? moneda = null)
    {
        var empresa = ObtenerEmpresaConfig(empresaId);
        var dialect = _connectionFactory.ObtenerDialecto(empresa.Motor);

        var tablaCuenta = dialect.TablaEmpresa("CUEN_M", empresaId);
        var tablaDetalle = dialect.TablaEmpresa("CUEN_DET", empresaId);

        var filtroMoneda = moneda.HasValue ? "AND m.NUM_MONED = @Moneda" : "";

        // The inner query computes one day difference and one balance per open invoice, with the
        // same filters as the summary. The outer query then places each balance in exactly one
        // bucket. For example, 0 days goes to Corriente, 30 to Rango1a30, 45 to Rango31a60 and 91
        // to RangoMas90.
        var sql = $@"
            SELECT
                COALESCE(SUM(CASE WHEN dias_vencido <= 0 THEN saldo ELSE 0 END), 0) AS Corriente,
                COALESCE(SUM(CASE WHEN dias_vencido > 0 AND dias_vencido <= 30 THEN saldo ELSE 0 END), 0) AS Rango1a30,
                COALESCE(SUM(CASE WHEN dias_vencido > 30 AND dias_vencido <= 60 THEN saldo ELSE 0 END), 0) AS Rango31a60,
                COALESCE(SUM(CASE WHEN dias_vencido > 60 AND dias_vencido <= 90 THEN saldo ELSE 0 END), 0) AS Rango61a90,
                COALESCE(SUM(CASE WHEN dias_vencido > 90 THEN saldo ELSE 0 END), 0) AS RangoMas90
            FROM (
                SELECT
                    {dialect.DiferenciaDias(dialect.FechaActual(), "m.FECHA_VENC")} AS dias_vencido,
                    m.IMPORTE - COALESCE(pagos.total_pagado, 0) AS saldo
                FROM {tablaCuenta} m
                LEFT JOIN (
                    SELECT
                        {dialect.Trim("CVE_CLIE")} AS cve_clie,
                        {dialect.Trim("REFER")} AS refer,
                        SUM(IMPORTE) AS total_pagado
                    FROM {tablaDetalle}
                    WHERE {dialect.Trim("TIPO_MOV")} = 'A'
                    GROUP BY {dialect.Trim("CVE_CLIE")}, {dialect.Trim("REFER")}
                ) pagos ON {dialect.Trim("m.CVE_CLIE")} = pagos.cve_clie
                       AND {dialect.Trim("m.REFER")} = pagos.refer
                WHERE {dialect.Trim("m.TIPO_MOV")} = 'C'
                  AND {dialect.Trim("m.STATUS")} = 'A'
                  AND m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01
                  {filtroMoneda}
            ) facturas";

        using var connection = _connectionFactory.CrearConexion(empresa);
        await ((DbConnection)connection).OpenAsync();

        // If no row comes back, all buckets fall back to the converter's result for null. The
        // aliases' case differs by engine, so the keys are matched ignoring case.
        var result = await connection.QueryFirstOrDefaultAsync(sql, new { Moneda = moneda });
        IDictionary<string, object> fila = result != null
            ? new Dictionary<string, object>((IDictionary<string, object>)result, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>();

        return new AnalisisAntiguedad
        {
            Corriente = DbTypeConverter.ToDecimal(fila.TryGetValue("CORRIENTE", out var corriente) ? corriente : null),
            Rango1a30 = DbTypeConverter.ToDecimal(fila.TryGetValue("RANGO1A30", out var rango1a30) ? rango1a30 : null),
            Rango31a60 = DbTypeConverter.ToDecimal(fila.TryGetValue("RANGO31A60", out var rango31a60) ? rango31a60 : null),
            Rango61a90 = DbTypeConverter.ToDecimal(fila.TryGetValue("RANGO61A90", out var rango61a90) ? rango61a90 : null),
            RangoMas90 = DbTypeConverter.ToDecimal(fila.TryGetValue("RANGOMAS90", out var rangoMas90) ? rangoMas90 : null),
            Moneda = moneda == 1 ? "MXN" : moneda == 2 ? "USD" : "MXN"
        };
    }

    /// <summary>
    /// Shared lookup used by every query method; it throws InvalidOperationException naming the
    /// company when none is configured.
    /// </summary>
    private EmpresaConfig ObtenerEmpresaConfig(string empresaId)
    {
        var empresa = _config.ObtenerEmpresa(empresaId);
        if (empresa == null)
            throw new InvalidOperationException($"Empresa {empresaId} no está configurada");

        return empresa;
    }
}
