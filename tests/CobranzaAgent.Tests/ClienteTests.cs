/*
 * Integration tests of company 01's customer endpoints. They cover the list of active customers
 * with a balance, with paging and ordering, lookup of one customer, and search. Claves keeps the
 * order the API returns, unlike the sorted helper in CarteraTests, so the list assertions also
 * check ordering.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class ClienteTests(ErpDatabase erp)
{
    private static string[] Claves(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("clave").GetString()!).ToArray();

    [Fact]
    public async Task Lists_active_customers_with_a_balance_paged_and_ordered()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        // C003 has a balance but status 'B'; C004 owes 0.01, which is not a balance.
        var todos = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/clientes");
        // The default order puts C002, which owes 2000, before C001, which owes 600.
        Assert.Equal(["C002", "C001"], Claves(todos.GetProperty("items")));
        var beta = todos.GetProperty("items")[0];
        Assert.Equal(2000m, beta.GetProperty("saldoTotal").GetDecimal());
        Assert.Equal(2000m, beta.GetProperty("saldoVencido").GetDecimal());
        // All four of C002's invoices are overdue, so its total and overdue balances are equal.
        Assert.Equal(4, beta.GetProperty("facturasPendientes").GetInt32());

        // Ordering by name ascending with limite 1 and offset 1 gives the second customer, C002.
        // Total still counts both matches, and this offset is reported as page 2.
        var pagina = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/clientes?ordenarPor=nombre&direccion=asc&limite=1&offset=1");
        Assert.Equal(["C002"], Claves(pagina.GetProperty("items")));
        Assert.Equal(2, pagina.GetProperty("pagination").GetProperty("total").GetInt32());
        Assert.Equal(2, pagina.GetProperty("pagination").GetProperty("page").GetInt32());
    }

    [Fact]
    public async Task Returns_one_customer_or_404()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        var cliente = (await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/clientes/C003")).GetProperty("data");
        Assert.Equal("Gamma Baja", cliente.GetProperty("nombre").GetString());
        // Lookup by key also returns customers that the list excludes, with the status given as
        // text.
        Assert.Equal("Baja", cliente.GetProperty("status").GetString());
        Assert.Equal(["C003@a.example", "cobro@C003.example"], cliente.GetProperty("emails").EnumerateArray().Select(e => e.GetString()));

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/empresas/01/clientes/NOPE")).StatusCode);
        // An unconfigured company gives 404 here too, just like an unknown key.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/empresas/99/clientes/C001")).StatusCode);
    }

    [Fact]
    public async Task Search_needs_two_characters_and_matches_name_rfc_or_key_of_active_customers()
    {
        await using var agent = Agent.Con(erp, "01");
        var client = agent.Cliente();

        // A one-character query is rejected with 400 before any search runs.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/empresas/01/clientes/buscar?q=A")).StatusCode);

        var porNombre = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/clientes/buscar?q=Servic");
        Assert.Equal(["C002"], Claves(porNombre.GetProperty("data")));
        var porRfc = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/clientes/buscar?q=RFCC00");
        // The RFC search returns C004, which has no balance, and leaves out C003, whose status is
        // 'B'. So search needs an active status but not a balance.
        Assert.Equal(["C001", "C002", "C004"], Claves(porRfc.GetProperty("data")));
    }
}
