/*
 * Tracks, for each active company, which receivable invoices appeared, changed or disappeared
 * since the last check, by comparing in-memory snapshots keyed by invoice reference.
 * DetectChangesAsync walks the active companies and calls DetectChangesForEmpresaAsync for each
 * one. That method loads a fresh snapshot through GetCurrentSnapshotAsync, diffs it against the
 * stored one, stores the fresh one and returns counts plus the affected client keys.
 * RefreshSnapshotAsync replaces a company's stored snapshot without reporting differences.
 * Snapshots live only in this instance's dictionary, so the first detection for a company reports
 * every current invoice as new.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Implementación de detector de cambios basada en snapshots en memoria.
/// Compara el estado actual de cuentas por cobrar contra un snapshot anterior
/// para determinar qué facturas son nuevas o fueron modificadas.
/// </summary>
public class SnapshotChangeDetector : IChangeDetector
{
    private readonly AgentConfig _config;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger<SnapshotChangeDetector> _logger;
    /// <summary>
    /// Maps a company id to its last snapshot, whose keys are trimmed invoice references. Inner
    /// dictionaries are built fully before being stored and are swapped whole, never edited in
    /// place afterwards.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, FacturaSnapshot>> _snapshots = new();

    public SnapshotChangeDetector(
        AgentConfig config,
        IDbConnectionFactory connectionFactory,
        ILogger<SnapshotChangeDetector> logger)
    {
        _config = config;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task<ChangeDetectionResult> DetectChangesAsync(CancellationToken ct = default)
    {
        var cambios = new List<EmpresaChanges>();

        // Companies are checked one at a time. An exception for one is logged and skipped so the
        // rest still run, and that company keeps its previous snapshot because the store happens
        // only after a successful load and diff.
        foreach (var empresa in _config.ObtenerEmpresasActivas())
        {
            try
            {
                var cambiosEmpresa = await DetectChangesForEmpresaAsync(empresa, ct);
                // Companies whose result reports no changes are left out, so an empty list means
                // nothing changed anywhere or every company failed.
                if (cambiosEmpresa.HasChanges)
                {
                    cambios.Add(cambiosEmpresa);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error detectando cambios para empresa {EmpresaId}", empresa.Id);
            }
        }

        return new ChangeDetectionResult(cambios, DateTime.UtcNow);
    }

    public async Task RefreshSnapshotAsync(string empresaId, CancellationToken ct = default)
    {
        var empresa = _config.ObtenerEmpresa(empresaId);
        // An unknown id only logs a warning and leaves every stored snapshot untouched.
        if (empresa == null)
        {
            _logger.LogWarning("Empresa {EmpresaId} no encontrada para refresh de snapshot", empresaId);
            return;
        }

        try
        {
            var snapshot = await GetCurrentSnapshotAsync(empresa, ct);
            // After this swap the next detection compares against the refreshed state, so
            // differences that existed before the refresh are never reported.
            _snapshots[empresaId] = snapshot;
            _logger.LogInformation(
                "Snapshot refrescado para empresa {EmpresaId}: {Count} facturas",
                empresaId, snapshot.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refrescando snapshot para empresa {EmpresaId}", empresaId);
        }
    }

    private async Task<EmpresaChanges> DetectChangesForEmpresaAsync(
        EmpresaConfig empresa,
        CancellationToken ct)
    {
        var empresaId = empresa.Id;
        var snapshotActual = await GetCurrentSnapshotAsync(empresa, ct);

        // With no stored snapshot (first run, or a new instance), the empty dictionary makes every
        // current reference count as new and none as deleted or modified.
        _snapshots.TryGetValue(empresaId, out var snapshotAnterior);
        snapshotAnterior ??= new Dictionary<string, FacturaSnapshot>();

        // Detectar NUEVAS: facturas que no existían en snapshot anterior
        var nuevas = snapshotActual.Keys.Except(snapshotAnterior.Keys).ToList();

        // Detectar ELIMINADAS: facturas que existían pero ya no están (pagadas completamente)
        var eliminadas = snapshotAnterior.Keys.Except(snapshotActual.Keys).ToList();

        // Detectar MODIFICADAS: facturas que existen en ambos pero cambió el hash
        var modificadas = snapshotActual
            .Where(kv => snapshotAnterior.TryGetValue(kv.Key, out var anterior)
                      && anterior.Hash != kv.Value.Hash)
            .Select(kv => kv.Key)
            .ToList();

        // Log detallado para debug
        _logger.LogDebug(
            "Empresa {EmpresaId}: Snapshot anterior={Anterior} facturas, actual={Actual} facturas",
            empresaId, snapshotAnterior.Count, snapshotActual.Count);

        // Log lines list at most the first ten references, so a large batch such as a first run
        // does not flood the log.
        if (nuevas.Count > 0)
        {
            _logger.LogInformation(
                "Empresa {EmpresaId}: {Count} facturas NUEVAS: {Refs}",
                empresaId, nuevas.Count, string.Join(", ", nuevas.Take(10)));
        }
        if (modificadas.Count > 0)
        {
            _logger.LogInformation(
                "Empresa {EmpresaId}: {Count} facturas MODIFICADAS: {Refs}",
                empresaId, modificadas.Count, string.Join(", ", modificadas.Take(10)));
        }
        if (eliminadas.Count > 0)
        {
            _logger.LogInformation(
                "Empresa {EmpresaId}: {Count} facturas ELIMINADAS/PAGADAS: {Refs}",
                empresaId, eliminadas.Count, string.Join(", ", eliminadas.Take(10)));
        }

        // Actualizar snapshot para próxima comparación
        _snapshots[empresaId] = snapshotActual;

        // Extraer claves de cliente afectadas (de nuevas, modificadas y eliminadas)
        var clientesAfectados = nuevas
            .Concat(modificadas)
            .Concat(eliminadas)
            .Select(refer =>
            {
                // The client key comes from the current snapshot first and from the previous one
                // for deleted invoices. Empty keys are dropped and duplicates merged, so three
                // changed invoices of client C1 yield the single entry C1.
                if (snapshotActual.TryGetValue(refer, out var snap))
                    return snap.CveCliente;
                if (snapshotAnterior.TryGetValue(refer, out var snapAnt))
                    return snapAnt.CveCliente;
                return "";
            })
            .Where(cve => !string.IsNullOrEmpty(cve))
            .Distinct()
            .ToList();

        // Log resumen final
        if (nuevas.Count > 0 || modificadas.Count > 0 || eliminadas.Count > 0)
        {
            _logger.LogDebug(
                "Empresa {EmpresaId}: Resumen - {Nuevas} nuevas, {Modificadas} modificadas, {Eliminadas} eliminadas",
                empresaId, nuevas.Count, modificadas.Count, eliminadas.Count);
        }

        // Only counts and client keys leave this method, so callers cannot tell which references
        // changed.
        return new EmpresaChanges(
            EmpresaId: empresaId,
            NuevasFacturas: nuevas.Count,
            FacturasModificadas: modificadas.Count,
            FacturasEliminadas: eliminadas.Count,
            ClientesAfectados: clientesAfectados
        );
    }

    private async Task<Dictionary<string, FacturaSnapshot>> GetCurrentSnapshotAsync(
        EmpresaConfig empresa,
        CancellationToken ct)
    {
        // Table names come from the dialect using the base name and company id, and column trims
        // also go through the dialect, so each engine gets its own syntax. The LEFT JOIN keeps
        // invoices with no credit movements, and COALESCE turns their missing sum into 0.
        var dialect = _connectionFactory.ObtenerDialecto(empresa.Motor);
        var tablaCuenM = dialect.TablaEmpresa("CUEN_M", empresa.Id);
        var tablaCuenDet = dialect.TablaEmpresa("CUEN_DET", empresa.Id);

        // Query simplificado que obtiene información clave de cada factura
        // Calcula pagos desde CUEN_DET sumando movimientos tipo 'A' (abonos)
        var sql = $@"
            SELECT
                {dialect.Trim("m.REFER")} AS Refer,
                {dialect.Trim("m.CVE_CLIE")} AS CveCliente,
                m.IMPORTE AS Importe,
                m.FECHA_VENC AS FechaVenc,
                COALESCE(pagos.total_pagado, 0) AS Pagado
            FROM {tablaCuenM} m
            LEFT JOIN (
                SELECT
                    {dialect.Trim("REFER")} AS refer,
                    SUM(IMPORTE) AS total_pagado
                FROM {tablaCuenDet}
                WHERE {dialect.Trim("TIPO_MOV")} = 'A'
                GROUP BY {dialect.Trim("REFER")}
            ) pagos ON {dialect.Trim("m.REFER")} = pagos.refer
            WHERE {dialect.Trim("m.TIPO_MOV")} = 'C'
              AND {dialect.Trim("m.STATUS")} = 'A'";

        using var connection = _connectionFactory.CrearConexion(empresa);
        // The factory's connection is cast to DbConnection to get a cancellable OpenAsync. The
        // query call below does not receive the token.
        await ((System.Data.Common.DbConnection)connection).OpenAsync(ct);

        // Dapper fills FacturaSnapshotDto by matching the query aliases to property names.
        var facturas = await Dapper.SqlMapper.QueryAsync<FacturaSnapshotDto>(connection, sql);

        var snapshot = new Dictionary<string, FacturaSnapshot>();
        foreach (var f in facturas)
        {
            var refer = f.Refer?.Trim() ?? "";
            // Rows with a null or blank reference are skipped. If two rows share a reference, the
            // later one overwrites the earlier.
            if (string.IsNullOrEmpty(refer)) continue;

            // Calcular hash basado en campos que indican cambio relevante
            var hash = ComputeHash(f);

            snapshot[refer] = new FacturaSnapshot(
                Refer: refer,
                CveCliente: f.CveCliente?.Trim() ?? "",
                Hash: hash
            );
        }

        return snapshot;
    }

    /// <summary>
    /// Calcula un hash de los campos relevantes de la factura.
    /// Si estos campos cambian, indica que la factura fue modificada.
    /// </summary>
    private static string ComputeHash(FacturaSnapshotDto factura)
    {
        // Reference, amount and paid (both with two decimals) and due date are joined with pipes.
        // A payment raising Pagado from 0.00 to 250.00 changes this string and therefore the hash,
        // so the invoice is reported as modified. A change to the client key alone does not alter
        // the hash.
        var datos = $"{factura.Refer}|{factura.Importe:F2}|{factura.Pagado:F2}|{factura.FechaVenc:yyyyMMdd}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(datos));
        // A SHA-256 digest encodes to 44 Base64 characters, and keeping the first 16 keeps 96 bits
        // for comparison.
        return Convert.ToBase64String(bytes)[..16]; // Primeros 16 caracteres del hash
    }

    /// <summary>
    /// Holds only what the diff needs: the key, the client to report and the hash to compare.
    /// </summary>
    private record FacturaSnapshot(string Refer, string CveCliente, string Hash);

    /// <summary>
    /// Property names match the SQL aliases, so the query's columns map directly onto this type.
    /// </summary>
    private class FacturaSnapshotDto
    {
        public string? Refer { get; set; }
        public string? CveCliente { get; set; }
        public decimal Importe { get; set; }
        public decimal Pagado { get; set; }
        public DateTime FechaVenc { get; set; }
    }
}
