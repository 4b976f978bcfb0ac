/*
 * Checks which agent endpoints answer without the X-API-Key header and which demand it, along with
 * the health, readiness and Swagger routes. Clients from CreateClient carry no key, while Cliente
 * supplies one the agent accepts, as the 200 responses show.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class HealthAndAccessTests(ErpDatabase erp)
{
    [Fact]
    public async Task Health_answers_200_without_key()
    {
        await using var agent = Agent.Con(erp);
        // Health is read with a keyless client, so it must stay outside the key check.
        var health = await agent.CreateClient().GetFromJsonAsync<JsonElement>("/api/health");

        Assert.Equal("healthy", health.GetProperty("status").GetString());
        Assert.Equal("2.1.1", health.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Readiness_is_503_without_companies_and_200_once_the_cache_is_filled()
    {
        // An agent with no companies stays not ready; it is disposed before the second agent
        // starts.
        await using (var sinEmpresas = Agent.Con(erp))
        {
            var respuesta = await sinEmpresas.CreateClient().GetAsync("/api/health/ready");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, respuesta.StatusCode);
        }

        await using var agent = Agent.Con(erp, "01");
        var client = agent.CreateClient();
        // Readiness is polled until it succeeds because it turns to 200 only once the company
        // cache is filled, which need not have happened when the agent starts.
        var listo = await Agent.Esperar(() => client.GetAsync("/api/health/ready"), r => r.IsSuccessStatusCode);

        Assert.Equal(HttpStatusCode.OK, listo.StatusCode);
        Assert.Equal("ready", (await listo.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Root_redirects_to_swagger_which_is_shown_when_enabled()
    {
        await using var agent = Agent.Con(erp, new Dictionary<string, string?> { ["CobranzaAgent:HabilitarSwagger"] = "true" });
        var client = agent.Cliente();

        var raiz = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, raiz.StatusCode);
        Assert.Equal("/swagger", raiz.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/index.html")).StatusCode);
        // The OpenAPI document must list the company routes, showing they are registered and not
        // only that the UI page loads.
        Assert.Contains("/api/empresas", await client.GetStringAsync("/swagger/v1/swagger.json"));
    }

    [Fact]
    public async Task Endpoints_need_the_api_key()
    {
        await using var agent = Agent.Con(erp, "01");
        var anonimo = agent.CreateClient();
        var conClave = agent.Cliente();
        // A wrong key must be rejected just like a missing one.
        anonimo.DefaultRequestHeaders.Add("X-API-Key", "otra-clave-que-no-es");

        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.CreateClient().GetAsync("/api/empresas")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonimo.GetAsync("/api/empresas/01/cartera/resumen")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await conClave.GetAsync("/api/empresas")).StatusCode);

        // Of the cloud link, only the page and its status are open without the key.
        foreach (var ruta in new[] { "/api/setup/link", "/api/setup/unlink", "/api/setup/force-sync" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await agent.CreateClient().PostAsync(ruta, null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.CreateClient().GetAsync("/api/setup/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.CreateClient().GetAsync("/setup")).StatusCode);
    }

    [Fact]
    public async Task Without_a_configured_key_one_is_generated_and_required()
    {
        // The key is read straight from ApiKeyService in the container, with no key supplied
        // through configuration.
        await using var agent = Agent.Con(erp, new Dictionary<string, string?> { ["CobranzaAgent:ApiKey"] = "" });
        var clave = agent.Services.GetRequiredService<CobranzaAgent.Core.Services.ApiKeyService>().ObtenerOGenerarApiKey();
        var client = agent.CreateClient();

        Assert.Equal(43, clave.Length);
        // The generated key is the one the endpoints then require: 401 without it, 200 once it is
        // sent.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/empresas")).StatusCode);
        client.DefaultRequestHeaders.Add("X-API-Key", clave);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/empresas")).StatusCode);
    }
}
