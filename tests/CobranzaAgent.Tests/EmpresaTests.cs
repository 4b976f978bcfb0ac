/*
 * Drives the agent's company endpoints over HTTP against the shared Firebird fixture, each test
 * starting an agent with extra configuration and the company numbers to register. The tests cover
 * listing and lookup, the validar probe that opens a company database, and detectar, which scans
 * for company files and registers what it finds. Every reply is read as raw JSON and unwrapped
 * from its "data" property, so the assertions follow the wire names rather than any C# model.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class EmpresaTests(ErpDatabase erp)
{
    [Fact]
    public async Task Lists_the_active_companies_and_finds_one_by_id_or_404()
    {
        await using var agent = Agent.Con(erp, new Dictionary<string, string?>
        {
            ["CobranzaAgent:Empresas:1:Id"] = "7",
            ["CobranzaAgent:Empresas:1:Activa"] = "false",
            ["CobranzaAgent:Empresas:1:Conexion:RutaArchivo"] = "/no/existe.fdb",
        }, "01");
        var client = agent.Cliente();

        // Company 7 is configured inactive and with a file that does not exist, so the single
        // listed entry must be 01, carrying the fixture's path.
        var lista = await client.GetFromJsonAsync<JsonElement>("/api/empresas");
        var empresa = Assert.Single(lista.GetProperty("data").EnumerateArray());
        Assert.Equal("01", empresa.GetProperty("id").GetString());
        Assert.Equal(erp.Ruta("01"), empresa.GetProperty("rutaBaseDatos").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/empresas/01")).StatusCode);
        // Looking up 07 succeeds although the configured id is 7 and that company is inactive:
        // lookup by id reaches companies the list leaves out, and 7 and 07 match.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/empresas/07")).StatusCode);
        var desconocida = await client.GetAsync("/api/empresas/99");
        Assert.Equal(HttpStatusCode.NotFound, desconocida.StatusCode);
        Assert.Contains("Empresa 99 no encontrada", await desconocida.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Validar_opens_the_database_and_returns_the_rfc_or_the_failure()
    {
        await using var agent = Agent.Con(erp, new Dictionary<string, string?>
        {
            ["CobranzaAgent:Empresas:1:Id"] = "02",
            ["CobranzaAgent:Empresas:1:Conexion:RutaArchivo"] = erp.Ruta("01"),
            ["CobranzaAgent:Empresas:1:Conexion:Usuario"] = "NADIE",
            ["CobranzaAgent:Empresas:2:Id"] = "03",
            ["CobranzaAgent:Empresas:2:Conexion:RutaArchivo"] = "/no/existe/SAE90EMPRE03.FDB",
        }, "01");
        var client = agent.Cliente();

        // Posts with no body and returns the "data" object of the reply, whatever the status code
        // was.
        async Task<JsonElement> Validar(string id) =>
            (await (await client.PostAsync($"/api/empresas/{id}/validar", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");

        var ok = await Validar("01");
        Assert.True(ok.GetProperty("exitoso").GetBoolean());
        Assert.Equal("EMP010101AB1", ok.GetProperty("rfc").GetString());

        // Company 02 points at company 01's real file but with user NADIE, so the failure is
        // reported as needing credentials, not as a general error.
        var credenciales = await Validar("02");
        Assert.False(credenciales.GetProperty("exitoso").GetBoolean());
        Assert.Equal("RequiereCredenciales", credenciales.GetProperty("estado").GetString());

        // Company 03 has no file at all, which yields estado Error and a null rfc.
        var ruta = await Validar("03");
        Assert.False(ruta.GetProperty("exitoso").GetBoolean());
        Assert.Equal("Error", ruta.GetProperty("estado").GetString());
        Assert.Equal(JsonValueKind.Null, ruta.GetProperty("rfc").ValueKind);
    }

    [Fact]
    public async Task Detectar_finds_and_registers_the_companies_under_DirectorioAspel()
    {
        await using var agent = Agent.Con(erp, new Dictionary<string, string?> { ["CobranzaAgent:DirectorioAspel"] = erp.Directorio });
        var client = agent.Cliente();

        var detectadas = await client.GetFromJsonAsync<JsonElement>("/api/empresas/detectar");
        // Filtered by id rather than with Assert.Single because other tests, such as the one
        // creating company 07, add files to the same shared directory.
        var empresa01 = detectadas.GetProperty("data").EnumerateArray().Single(e => e.GetProperty("id").GetString() == "01");
        Assert.Equal(erp.Ruta("01"), empresa01.GetProperty("rutaArchivo").GetString());

        var lista = await client.GetFromJsonAsync<JsonElement>("/api/empresas");
        Assert.Contains(lista.GetProperty("data").EnumerateArray(), e => e.GetProperty("id").GetString() == "01");
        // The 3600 comes from company 01's rows in ErpDatabase, read through the company that
        // detection has just registered.
        var resumen = await client.GetFromJsonAsync<JsonElement>("/api/empresas/01/cartera/resumen");
        Assert.Equal(3600m, resumen.GetProperty("data").GetProperty("totalCartera").GetDecimal());
    }

    [Fact]
    public async Task Detectar_with_configured_companies_keeps_only_those_whose_file_exists()
    {
        await using var agent = Agent.Con(erp, new Dictionary<string, string?>
        {
            ["CobranzaAgent:Empresas:1:Id"] = "05",
            ["CobranzaAgent:Empresas:1:Conexion:RutaArchivo"] = "/no/existe/SAE90EMPRE05.FDB",
        }, "01");

        // DirectorioAspel is not set here, so the result reflects only configured companies: 05 is
        // dropped for its missing file and only 01 remains.
        var detectadas = await agent.Cliente().GetFromJsonAsync<JsonElement>("/api/empresas/detectar");

        Assert.Equal("01", Assert.Single(detectadas.GetProperty("data").EnumerateArray()).GetProperty("id").GetString());
    }
}
