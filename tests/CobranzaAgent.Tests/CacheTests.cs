/*
 * Checks that the cartera summary is served from the cache and changes only once the change
 * detector notices new data. Detection runs every minute, so an invoice written straight to the
 * database is missed at first. Two reads still give the old 100 and both count as cache hits, then
 * the total is polled for up to 90 seconds until it reaches 150.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class CacheTests(ErpDatabase erp)
{
    [Fact]
    public async Task Repeats_come_from_the_cache_until_the_detector_sees_the_company_change()
    {
        erp.CrearEmpresa("03");
        erp.Cliente("03", "K1", "Kappa", "A");
        erp.Factura("03", "K1", "K-1", 100m, diasVencido: 5);
        await using var agent = Agent.Con(erp, new Dictionary<string, string?> { ["CobranzaAgent:Cache:DetectionIntervalMinutes"] = "1" }, "03");
        var client = agent.Cliente();
        var cache = agent.Services.GetRequiredService<ICarteraCache>();

        // CacheBackgroundService fills the summary (and takes its baseline) at start.
        await Agent.Esperar(() => cache.GetAsync<CarteraResumen>("cartera:03:resumen:0"), r => r != null);
        async Task<decimal> Total() => (await client.GetFromJsonAsync<JsonElement>("/api/empresas/03/cartera/resumen"))
            .GetProperty("data").GetProperty("totalCartera").GetDecimal();

        var hits = cache.GetStats().Hits;
        Assert.Equal(100m, await Total());
        erp.Factura("03", "K1", "K-2", 50m, diasVencido: 1);
        Assert.Equal(100m, await Total());
        // Both reads must be hits; a miss would mean the request bypassed the cache or the entry
        // was dropped.
        Assert.Equal(hits + 2, cache.GetStats().Hits);

        Assert.Equal(150m, await Agent.Esperar(Total, t => t == 150m, segundos: 90));
    }
}
