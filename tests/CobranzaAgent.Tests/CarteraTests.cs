/*
 * Integration tests of company 01's cartera endpoints against the seeded invoices described below.
 * They cover summary totals, the overdue list, the pending list, a customer's statement, aging
 * buckets and 404s for an unconfigured company. Each test starts its own agent. Data unwraps the
 * "data" envelope, and Facturas sorts invoice numbers so that assertions do not depend on the
 * API's order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

/// <summary>
/// Company 01's invoices fall due 0, 30, 31, 60, 61, 90 and 91 days ago (F0..F91), G1 10 days ago
/// for a customer in status 'B', and D1 is paid down to 0.01.
/// </summary>
[Collection(AgentCollection.Name)]
public class CarteraTests(ErpDatabase erp)
{
    private static async Task<JsonElement> Data(HttpClient client, string url) =>
        (await client.GetFromJsonAsync<JsonElement>(url)).GetProperty("data");

    private static string[] Facturas(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("noFactura").GetString()!).Order().ToArray();

    [Fact]
    public async Task Resumen_sums_pending_balances_after_payments()
    {
        await using var agent = Agent.Con(erp, "01");
        var resumen = await Data(agent.Cliente(), "/api/empresas/01/cartera/resumen");

        // F91 owes 700 - 200; D1's 0.01 is not pending.
        Assert.Equal(3600m, resumen.GetProperty("totalCartera").GetDecimal());
        // 3500 overdue plus 100 not yet due gives the 3600 total. Only F0, due today, is not
        // overdue, since 0 days does not count as overdue.
        Assert.Equal(3500m, resumen.GetProperty("carteraVencida").GetDecimal());
        Assert.Equal(100m, resumen.GetProperty("carteraPorVencer").GetDecimal());
        // There are eight invoices, F0 to F91 plus G1, with D1 left out, and seven of them are
        // overdue, all but F0.
        Assert.Equal(8, resumen.GetProperty("totalFacturas").GetInt32());
        Assert.Equal(7, resumen.GetProperty("facturasVencidas").GetInt32());
        // The 'B' customer's G1 is counted in the summary, so three customers have a balance here
        // even though the customer list in ClienteTests shows only two.
        Assert.Equal(3, resumen.GetProperty("clientesConSaldo").GetInt32());
    }

    [Fact]
    public async Task Vencida_returns_only_overdue_invoices_from_diasMinimo_on()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        var vencidas = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/vencida");
        // F0 is missing because it is due today, and G1 appears even though its customer has
        // status 'B'.
        Assert.Equal(["F30", "F31", "F60", "F61", "F90", "F91", "G1"], Facturas(vencidas.GetProperty("items")));
        Assert.All(vencidas.GetProperty("items").EnumerateArray(), f => Assert.True(f.GetProperty("estaVencida").GetBoolean()));

        var desde61 = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/vencida?diasMinimo=61&limite=2");
        // diasMinimo=61 keeps F61, F90 and F91, so the total is 3 while limite=2 returns two. F91
        // comes first, so the default order is by days overdue, largest first. Its saldo is 700
        // minus the 200 payment, which is 500.
        Assert.Equal(3, desde61.GetProperty("pagination").GetProperty("total").GetInt32());
        var primeras = desde61.GetProperty("items");
        Assert.Equal(2, primeras.GetArrayLength());
        Assert.Equal(91, primeras[0].GetProperty("diasVencido").GetInt32());
        Assert.Equal(500m, primeras[0].GetProperty("saldo").GetDecimal());
    }

    [Fact]
    public async Task Pendiente_lists_due_and_not_yet_due_invoices_of_a_customer()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        var todas = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/pendiente");
        // The eight pending invoices are the same ones the summary counts.
        Assert.Equal(8, todas.GetProperty("pagination").GetProperty("total").GetInt32());

        var alfa = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/pendiente?claveCliente=C001");
        Assert.Equal(["F0", "F30", "F31"], Facturas(alfa.GetProperty("items")));
        var hoy = alfa.GetProperty("items").EnumerateArray().Single(f => f.GetProperty("noFactura").GetString() == "F0");
        Assert.Equal(0, hoy.GetProperty("diasVencido").GetInt32());
        Assert.False(hoy.GetProperty("estaVencida").GetBoolean());
        // Due today means 0 days and not overdue; the currency is returned with its description.
        Assert.Equal("MXN", hoy.GetProperty("monedaDescripcion").GetString());

        string Primera(JsonElement pagina) => pagina.GetProperty("items")[0].GetProperty("noFactura").GetString()!;
        var menorSaldo = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/pendiente?ordenarPor=saldo&direccion=ASC&limite=1");
        var mayorSaldo = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/pendiente?ordenarPor=saldo&limite=1");
        // Ascending by saldo puts F0 first. Without direccion, G1, the largest balance, comes
        // first, so the default direction is descending.
        Assert.Equal(("F0", "G1"), (Primera(menorSaldo), Primera(mayorSaldo)));
    }

    [Fact]
    public async Task Cliente_statement_has_its_invoices_and_balances_or_404()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        var estado = await Data(client, "/api/empresas/01/cartera/cliente/C001");
        Assert.Equal("Alfa Comercial", estado.GetProperty("cliente").GetProperty("nombre").GetString());
        // F0's 100 is not yet due and F30 plus F31 make up the 500 overdue, so C001 owes 600 in
        // all.
        Assert.Equal(600m, estado.GetProperty("saldoTotal").GetDecimal());
        Assert.Equal(500m, estado.GetProperty("saldoVencido").GetDecimal());
        Assert.Equal(["F0", "F30", "F31"], Facturas(estado.GetProperty("facturas")));

        var pagado = await Data(client, "/api/empresas/01/cartera/cliente/C004");
        // C004 exists but its only invoice is paid down, so it gets a statement with no invoices,
        // while an unknown key gets 404.
        Assert.Equal(0, pagado.GetProperty("facturas").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/empresas/01/cartera/cliente/NOPE")).StatusCode);
    }

    [Fact]
    public async Task Antiguedad_puts_each_edge_in_its_bucket()
    {
        await using var agent = Agent.Con(erp, "01");
        var aging = await Data(agent.Cliente(), "/api/empresas/01/cartera/antiguedad");

        Assert.Equal(100m, aging.GetProperty("corriente").GetDecimal());             // 0 days
        Assert.Equal(1200m, aging.GetProperty("rango1a30").GetDecimal());            // 10 and 30
        Assert.Equal(700m, aging.GetProperty("rango31a60").GetDecimal());            // 31 and 60
        Assert.Equal(1100m, aging.GetProperty("rango61a90").GetDecimal());           // 61 and 90
        Assert.Equal(500m, aging.GetProperty("rangoMas90").GetDecimal());            // 91, after its payment
        // The buckets add up to the summary's 3600: 100 + 1200 + 700 + 1100 + 500. Each edge (30,
        // 60, 90) falls in the lower range, and the next day starts the next one.
        Assert.Equal(3600m, aging.GetProperty("total").GetDecimal());
    }

    [Theory]
    [InlineData("resumen")]
    [InlineData("vencida")]
    [InlineData("pendiente")]
    [InlineData("cliente/C001")]
    [InlineData("antiguedad")]
    public async Task An_unknown_company_gives_404_with_the_message(string ruta)
    {
        // Company 42 is not configured, so each cartera route must answer 404 with the same
        // message.
        await using var agent = Agent.Con(erp, "01");
        var respuesta = await agent.Cliente().GetAsync($"/api/empresas/42/cartera/{ruta}");

        Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
        Assert.Contains("Empresa 42 no está configurada", await respuesta.Content.ReadAsStringAsync());
    }
}
