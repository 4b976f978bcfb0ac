/*
 * Reads customer records and their pending-balance figures from per-company tables, building SQL
 * text through a dialect object chosen by the company's configured database engine. Each public
 * method first resolves the company's configuration, then asks the factory for a dialect and a
 * connection, qualifies table names for that company, and runs the query with Dapper. Balances are
 * computed in SQL: the IMPORTE of CUEN_M rows with TIPO_MOV 'C' and STATUS 'A', minus the CUEN_DET
 * 'A' movements matched on client and REFER. The paged listing runs a count query and a page query
 * over one open connection, and it places paging differently for SQL Server than for every other
 * engine.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Dapper;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Models;
using CobranzaAgent.Core.Infrastructure;
using CobranzaAgent.Core.Interfaces;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Servicio para consultas de clientes y saldos con soporte multi-dialecto
/// </summary>
public class ClienteService : IClienteService
{
    /// <summary>
    /// Source of company settings, read only through ObtenerEmpresaConfig.
    /// </summary>
    private readonly AgentConfig _config;
    /// <summary>
    /// Provides both the SQL dialect for an engine and the connection for a company; each method
    /// casts that connection to DbConnection to open it asynchronously.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger<ClienteService> _logger;

    public ClienteService(
        AgentConfig config,
        IDbConnectionFactory connectionFactory,
        ILogger<ClienteService> logger)
    {
        _config = config;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene clientes con saldos pendientes, paginado y ordenado
    /// </summary>
    public async Task<ResultadoPaginado<ClienteConSaldo>> ObtenerClientesConSaldoAsync(
        string empresaId,
        int? limite = null,
        int? offset = null,
        string? ordenarPor = null,
        string? direccion = null)
    {
        // Throws InvalidOperationException for an unknown company before any SQL is built or any
        // connection is opened.
        var empresaConfig = ObtenerEmpresaConfig(empresaId);
        var dialecto = _connectionFactory.ObtenerDialecto(empresaConfig.Motor);

        // The dialect qualifies each table name per company, so the same query text serves every
        // configured company.
        var tablaClie = dialecto.TablaEmpresa("CLIE", empresaId);
        var tablaCuenM = dialecto.TablaEmpresa("CUEN_M", empresaId);
        // The CUEN_DET subquery sums IMPORTE per trimmed client and REFER, and the LEFT JOIN keeps
        // charges that have no matches, with COALESCE turning their sum into 0. A client is listed
        // only if the total remaining exceeds 0.01. For example, 100 charged and 99.995 matched
        // leaves 0.005, so neither the client nor that charge counts.
        var tablaCuenDet = dialecto.TablaEmpresa("CUEN_DET", empresaId);

        // SQL base compartido - compatible con ambos motores
        var sql = $@"
            SELECT
                {dialecto.Trim("c.CLAVE")} AS Clave,
                {dialecto.Trim("c.NOMBRE")} AS Nombre,
                {dialecto.Trim("c.RFC")} AS Rfc,
                c.EMAILPRED AS Email,
                c.TELEFONO AS Telefono,
                c.DIASCRED AS DiasCredito,
                c.LIMCRED AS LimiteCredito,
                SUM(m.IMPORTE - COALESCE(pagos.total_pagado, 0)) AS SaldoTotal,
                SUM(CASE
                    WHEN {dialecto.DiferenciaDias(dialecto.FechaActual(), "m.FECHA_VENC")} > 0
                    THEN m.IMPORTE - COALESCE(pagos.total_pagado, 0)
                    ELSE 0
                END) AS SaldoVencido,
                SUM(CASE
                    WHEN m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01
                    THEN 1
                    ELSE 0
                END) AS FacturasPendientes
            FROM {tablaClie} c
            INNER JOIN {tablaCuenM} m ON {dialecto.Trim("c.CLAVE")} = {dialecto.Trim("m.CVE_CLIE")}
            LEFT JOIN (
                SELECT
                    {dialecto.Trim("CVE_CLIE")} AS cve_clie,
                    {dialecto.Trim("REFER")} AS refer,
                    SUM(IMPORTE) AS total_pagado
                FROM {tablaCuenDet}
                WHERE {dialecto.Trim("TIPO_MOV")} = 'A'
                GROUP BY {dialecto.Trim("CVE_CLIE")}, {dialecto.Trim("REFER")}
            ) pagos ON {dialecto.Trim("m.CVE_CLIE")} = pagos.cve_clie
                   AND {dialecto.Trim("m.REFER")} = pagos.refer
            WHERE {dialecto.Trim("m.TIPO_MOV")} = 'C'
              AND {dialecto.Trim("m.STATUS")} = 'A'
              AND {dialecto.Trim("c.STATUS")} = 'A'
            GROUP BY {dialecto.Trim("c.CLAVE")}, {dialecto.Trim("c.NOMBRE")}, {dialecto.Trim("c.RFC")}, c.EMAILPRED, c.TELEFONO, c.DIASCRED, c.LIMCRED
            HAVING SUM(m.IMPORTE - COALESCE(pagos.total_pagado, 0)) > 0.01";

        // Consulta para contar total (sin paginación)
        var sqlCount = $"SELECT COUNT(*) FROM ({sql}) sub";

        // Agregar ordenamiento y paginación al SQL principal
        var columnaOrden = ordenarPor?.ToLowerInvariant() switch
        {
            "nombre" => "Nombre",
            "clave" => "Clave",
            "vencido" => "SaldoVencido",
            "facturas" => "FacturasPendientes",
            _ => "SaldoTotal"
        };
        // Only the five fixed column names can reach ORDER BY, because the caller's text is
        // matched case-insensitively and never interpolated. A null or unknown key sorts by
        // SaldoTotal. A direction of "asc" in any case gives ASC, and null or anything else gives
        // DESC.
        var dirReal = direccion?.ToUpperInvariant() == "ASC" ? "ASC" : "DESC";
        // Defaults are 50 rows from offset 0. The values are passed to Paginar as given, with no
        // range check.
        var limiteReal = limite ?? 50;
        var offsetReal = offset ?? 0;

        // SQL Server usa OFFSET/FETCH y necesita ORDER BY antes
        // Firebird usa FIRST/SKIP al principio
        string sqlFinal;
        // For SQL Server, ORDER BY and the dialect's paging clause are appended after the HAVING.
        // For any other engine, the query is wrapped in a derived table, with the paging clause
        // placed right after SELECT and ordering applied outside.
        if (empresaConfig.Motor == MotorBd.SqlServer)
        {
            sqlFinal = $@"{sql}
                ORDER BY {columnaOrden} {dirReal}
                {dialecto.Paginar(limiteReal, offsetReal)}";
        }
        else
        {
            var clausulaPaginacion = dialecto.Paginar(limiteReal, offsetReal);
            sqlFinal = $@"
                SELECT {clausulaPaginacion} *
                FROM ({sql}) sub
                ORDER BY {columnaOrden} {dirReal}";
        }

        // The using declaration disposes the connection when the method returns, including after a
        // failed query.
        using var connection = _connectionFactory.CrearConexion(empresaConfig);
        // The cast throws InvalidCastException if the factory returns a connection that is not a
        // DbConnection.
        await ((DbConnection)connection).OpenAsync();

        // The count wraps the query before ordering and paging are added, so Total covers every
        // qualifying client. For example, with 120 clients, limit 50 and offset 100, there are 20
        // items and a Total of 120.
        var total = await connection.ExecuteScalarAsync<int>(sqlCount);
        var items = await connection.QueryAsync<ClienteConSaldo>(sqlFinal);

        // Limite and Offset report the effective values after the defaults were applied, not the
        // raw arguments.
        return new ResultadoPaginado<ClienteConSaldo>
        {
            Items = items.ToList(),
            Total = total,
            Limite = limiteReal,
            Offset = offsetReal
        };
    }

    /// <summary>
    /// Obtiene un cliente específico por su clave
    /// </summary>
    public async Task<Cliente?> ObtenerClienteAsync(string empresaId, string claveCliente)
    {
        var empresaConfig = ObtenerEmpresaConfig(empresaId);
        var dialecto = _connectionFactory.ObtenerDialecto(empresaConfig.Motor);

        // Only CLIE is read here, so no balance figures are returned. Trimming both sides of the
        // key comparison keeps padded column values equal to the trimmed parameter.
        var tablaClie = dialecto.TablaEmpresa("CLIE", empresaId);

        // Importante: usar TRIM en ambos lados para comparación de strings
        // En Firebird, CHAR tiene espacios de padding que afectan la comparación
        var sql = $@"
            SELECT
                {dialecto.Trim("CLAVE")} AS ""Clave"",
                {dialecto.Trim("NOMBRE")} AS ""Nombre"",
                {dialecto.Trim("RFC")} AS ""Rfc"",
                EMAILPRED AS ""Email"",
                TELEFONO AS ""Telefono"",
                LIMCRED AS ""LimiteCredito"",
                DIASCRED AS ""DiasCredito"",
                STATUS AS ""StatusChar""
            FROM {tablaClie}
            WHERE {dialecto.Trim("CLAVE")} = @ClaveCliente";

        _logger.LogDebug("SQL ObtenerCliente: {Sql}", sql);
        // The key is trimmed for both the log and the query parameter. A null claveCliente throws
        // NullReferenceException here.
        _logger.LogDebug("Parámetro ClaveCliente: '{ClaveCliente}'", claveCliente.Trim());

        using var connection = _connectionFactory.CrearConexion(empresaConfig);
        await ((DbConnection)connection).OpenAsync();

        // Primero obtener los datos crudos para debug
        var datosRaw = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { ClaveCliente = claveCliente.Trim() });
        // With no matching row, a warning is logged with the untrimmed key and null is returned.
        // Otherwise the row is mapped by hand through DbTypeConverter: Celular and Contacto stay
        // null because they are not selected, and only a converted status of exactly "A" gives
        // Activo, while any other value gives Baja.
        if (datosRaw == null)
        {
            _logger.LogWarning("Cliente '{ClaveCliente}' no encontrado en empresa {EmpresaId}", claveCliente, empresaId);
            return null;
        }

        // Debug: ver qué campos tiene el resultado
        _logger.LogDebug("Resultado raw - Clave: '{Clave}', Nombre: '{Nombre}', RFC: '{Rfc}'",
            (string?)datosRaw.Clave?.ToString() ?? "NULL", (string?)datosRaw.Nombre?.ToString() ?? "NULL", (string?)datosRaw.Rfc?.ToString() ?? "NULL");

        // Mapear manualmente para usar los convertidores de tipo
        return new Cliente
        {
            Clave = DbTypeConverter.ToStringRequired(datosRaw.Clave, claveCliente),
            Nombre = DbTypeConverter.ToStringRequired(datosRaw.Nombre, string.Empty),
            Rfc = DbTypeConverter.ToString(datosRaw.Rfc),
            Email = DbTypeConverter.ToString(datosRaw.Email),
            Telefono = DbTypeConverter.ToString(datosRaw.Telefono),
            Celular = null,
            Contacto = null,
            LimiteCredito = DbTypeConverter.ToDecimal(datosRaw.LimiteCredito),
            DiasCredito = DbTypeConverter.ToInt32(datosRaw.DiasCredito),
            Status = DbTypeConverter.ToString(datosRaw.StatusChar) == "A" ? StatusCliente.Activo : StatusCliente.Baja
        };
    }

    /// <summary>
    /// Busca clientes por nombre o RFC (para chat)
    /// </summary>
    public async Task<List<ClienteConSaldo>> BuscarClientesAsync(string empresaId, string termino, int limite = 20)
    {
        var empresaConfig = ObtenerEmpresaConfig(empresaId);
        var dialecto = _connectionFactory.ObtenerDialecto(empresaConfig.Motor);

        // Unlike the paged listing, the balance subquery is LEFT JOINed, so matching clients
        // without open charges still appear with zeros. Charges at or below 0.01 remaining are
        // filtered per row, and FacturasPendientes counts distinct trimmed NO_FACTURA values
        // rather than rows.
        var tablaClie = dialecto.TablaEmpresa("CLIE", empresaId);
        var tablaCuenM = dialecto.TablaEmpresa("CUEN_M", empresaId);
        var tablaCuenDet = dialecto.TablaEmpresa("CUEN_DET", empresaId);

        // The term is wrapped for a contains match, so "ana" becomes "%ana%" and is compared with
        // LIKE against untrimmed NOMBRE, RFC and CLAVE. A null term throws NullReferenceException.
        var terminoBusqueda = $"%{termino.Trim()}%";

        // SQL Server usa TOP al principio
        // Firebird usa FIRST al principio
        string sqlBase;

        // Both branches have the same text except for TOP versus FIRST. The integer limite is
        // interpolated directly, and because rows are ordered by NOMBRE, the limit keeps the first
        // matches in name order.
        if (empresaConfig.Motor == MotorBd.SqlServer)
        {
            // SQL Server: TOP al principio
            sqlBase = $@"
                SELECT TOP {limite}
                    {dialecto.Trim("c.CLAVE")} AS Clave,
                    {dialecto.Trim("c.NOMBRE")} AS Nombre,
                    {dialecto.Trim("c.RFC")} AS Rfc,
                    c.EMAILPRED AS Email,
                    c.TELEFONO AS Telefono,
                    c.DIASCRED AS DiasCredito,
                    c.LIMCRED AS LimiteCredito,
                    COALESCE(saldos.SaldoTotal, 0) AS SaldoTotal,
                    COALESCE(saldos.SaldoVencido, 0) AS SaldoVencido,
                    COALESCE(saldos.FacturasPendientes, 0) AS FacturasPendientes
                FROM {tablaClie} c
                LEFT JOIN (
                    SELECT
                        {dialecto.Trim("m.CVE_CLIE")} AS cve_clie,
                        SUM(m.IMPORTE - COALESCE(pagos.total_pagado, 0)) AS SaldoTotal,
                        SUM(CASE
                            WHEN {dialecto.DiferenciaDias(dialecto.FechaActual(), "m.FECHA_VENC")} > 0
                            THEN m.IMPORTE - COALESCE(pagos.total_pagado, 0)
                            ELSE 0
                        END) AS SaldoVencido,
                        COUNT(DISTINCT {dialecto.Trim("m.NO_FACTURA")}) AS FacturasPendientes
                    FROM {tablaCuenM} m
                    LEFT JOIN (
                        SELECT
                            {dialecto.Trim("CVE_CLIE")} AS cve_clie,
                            {dialecto.Trim("REFER")} AS refer,
                            SUM(IMPORTE) AS total_pagado
                        FROM {tablaCuenDet}
                        WHERE {dialecto.Trim("TIPO_MOV")} = 'A'
                        GROUP BY {dialecto.Trim("CVE_CLIE")}, {dialecto.Trim("REFER")}
                    ) pagos ON {dialecto.Trim("m.CVE_CLIE")} = pagos.cve_clie
                           AND {dialecto.Trim("m.REFER")} = pagos.refer
                    WHERE {dialecto.Trim("m.TIPO_MOV")} = 'C' AND {dialecto.Trim("m.STATUS")} = 'A'
                      AND m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01
                    GROUP BY {dialecto.Trim("m.CVE_CLIE")}
                ) saldos ON {dialecto.Trim("c.CLAVE")} = saldos.cve_clie
                WHERE {dialecto.Trim("c.STATUS")} = 'A'
                  AND (c.NOMBRE LIKE @Termino OR c.RFC LIKE @Termino OR c.CLAVE LIKE @Termino)
                ORDER BY c.NOMBRE";
        }
        else
        {
            // Firebird: FIRST al principio
            sqlBase = $@"
                SELECT FIRST {limite}
                    {dialecto.Trim("c.CLAVE")} AS Clave,
                    {dialecto.Trim("c.NOMBRE")} AS Nombre,
                    {dialecto.Trim("c.RFC")} AS Rfc,
                    c.EMAILPRED AS Email,
                    c.TELEFONO AS Telefono,
                    c.DIASCRED AS DiasCredito,
                    c.LIMCRED AS LimiteCredito,
                    COALESCE(saldos.SaldoTotal, 0) AS SaldoTotal,
                    COALESCE(saldos.SaldoVencido, 0) AS SaldoVencido,
                    COALESCE(saldos.FacturasPendientes, 0) AS FacturasPendientes
                FROM {tablaClie} c
                LEFT JOIN (
                    SELECT
                        {dialecto.Trim("m.CVE_CLIE")} AS cve_clie,
                        SUM(m.IMPORTE - COALESCE(pagos.total_pagado, 0)) AS SaldoTotal,
                        SUM(CASE
                            WHEN {dialecto.DiferenciaDias(dialecto.FechaActual(), "m.FECHA_VENC")} > 0
                            THEN m.IMPORTE - COALESCE(pagos.total_pagado, 0)
                            ELSE 0
                        END) AS SaldoVencido,
                        COUNT(DISTINCT {dialecto.Trim("m.NO_FACTURA")}) AS FacturasPendientes
                    FROM {tablaCuenM} m
                    LEFT JOIN (
                        SELECT
                            {dialecto.Trim("CVE_CLIE")} AS cve_clie,
                            {dialecto.Trim("REFER")} AS refer,
                            SUM(IMPORTE) AS total_pagado
                        FROM {tablaCuenDet}
                        WHERE {dialecto.Trim("TIPO_MOV")} = 'A'
                        GROUP BY {dialecto.Trim("CVE_CLIE")}, {dialecto.Trim("REFER")}
                    ) pagos ON {dialecto.Trim("m.CVE_CLIE")} = pagos.cve_clie
                           AND {dialecto.Trim("m.REFER")} = pagos.refer
                    WHERE {dialecto.Trim("m.TIPO_MOV")} = 'C' AND {dialecto.Trim("m.STATUS")} = 'A'
                      AND m.IMPORTE - COALESCE(pagos.total_pagado, 0) > 0.01
                    GROUP BY {dialecto.Trim("m.CVE_CLIE")}
                ) saldos ON {dialecto.Trim("c.CLAVE")} = saldos.cve_clie
                WHERE {dialecto.Trim("c.STATUS")} = 'A'
                  AND (c.NOMBRE LIKE @Termino OR c.RFC LIKE @Termino OR c.CLAVE LIKE @Termino)
                ORDER BY c.NOMBRE";
        }

        using var connection = _connectionFactory.CrearConexion(empresaConfig);
        await ((DbConnection)connection).OpenAsync();

        // Termino is the only bound parameter; the limit and the table names are already part of
        // the SQL text.
        var clientes = await connection.QueryAsync<ClienteConSaldo>(
            sqlBase,
            new { Termino = terminoBusqueda });

        return clientes.ToList();
    }

    /// <summary>
    /// Shared lookup for all three public methods. It converts a missing company into an
    /// InvalidOperationException so that callers never receive a null configuration.
    /// </summary>
    private EmpresaConfig ObtenerEmpresaConfig(string empresaId)
    {
        var empresaConfig = _config.ObtenerEmpresa(empresaId);
        if (empresaConfig == null)
        {
            throw new InvalidOperationException($"Empresa {empresaId} no está configurada");
        }
        return empresaConfig;
    }
}
