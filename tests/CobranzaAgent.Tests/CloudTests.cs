/*
 * Integration tests that link the agent to a CloudStub server started for each test and check what
 * the sync engine uploads. Link posts a code to the setup endpoint, and Quieto polls until the
 * engine is idle and the company's state is saved; Vincular does both. The tests cover code
 * validation, encrypted token storage, forced sync, registration at start and after a restart, and
 * diagnostics. They also cover unlink with the cloud down, a delta cycle with heartbeats, a
 * company past a thousand customers, token refresh, and CloudClient's handling of error replies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Cloud.Models;
using CobranzaAgent.Tests.Support;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class CloudTests(ErpDatabase erp)
{
    private static async Task<HttpResponseMessage> Link(HttpClient client, string code) =>
        await client.PostAsJsonAsync("/api/setup/link", new { linkCode = code });

    /// <summary>
    /// Waits for the agent's syncs to finish with the company (01 unless named) saved, so that
    /// nothing of this agent writes the shared state file after the test.
    /// </summary>
    private static Task Quieto(Agent agent, string empresa = "01", int segundos = 20) => Agent.Esperar(async () =>
        !agent.Services.GetRequiredService<ISyncEngine>().IsSyncing
        && await agent.Services.GetRequiredService<IStateStore>().GetEmpresaStateAsync(empresa) != null, q => q, segundos);

    private static async Task Vincular(Agent agent, string code)
    {
        Assert.Equal(HttpStatusCode.OK, (await Link(agent.Cliente(), code)).StatusCode);
        await Quieto(agent);
    }

    private static async Task<JsonElement> Status(HttpClient client) =>
        await client.GetFromJsonAsync<JsonElement>("/api/setup/status");

    [Fact]
    public async Task Link_rejects_blank_short_and_unknown_codes()
    {
        await using var cloud = await CloudStub.Start("ABC123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();

        // A blank code and a five-character code are rejected locally, while a well-formed unknown
        // code reaches the cloud and its INVALID_LINK_CODE comes back inside a 400.
        var blanco = await Link(client, " ");
        Assert.Equal(HttpStatusCode.BadRequest, blanco.StatusCode);
        Assert.Contains("requerido", await blanco.Content.ReadAsStringAsync());
        var corto = await Link(client, "ABC12");
        Assert.Equal(HttpStatusCode.BadRequest, corto.StatusCode);
        Assert.Contains("6 caracteres", await corto.Content.ReadAsStringAsync());
        var desconocido = await Link(client, "ZZZ999");
        Assert.Equal(HttpStatusCode.BadRequest, desconocido.StatusCode);
        Assert.Contains("INVALID_LINK_CODE", await desconocido.Content.ReadAsStringAsync());
        Assert.False((await Status(client)).GetProperty("isRegistered").GetBoolean());
    }

    [Fact]
    public async Task Link_saves_the_token_encrypted_and_the_first_full_sync_reaches_the_cloud()
    {
        await using var cloud = await CloudStub.Start("ABC123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();

        var pagina = await client.GetAsync("/setup");
        Assert.Equal("text/html", pagina.Content.Headers.ContentType?.MediaType);
        Assert.False((await Status(client)).GetProperty("isRegistered").GetBoolean());

        // The lowercase code still links against the configured ABC123.
        Assert.Equal(HttpStatusCode.OK, (await Link(client, "abc123")).StatusCode);

        var status = await Status(client);
        Assert.True(status.GetProperty("isRegistered").GetBoolean());
        var token = await agent.Services.GetRequiredService<IStateStore>().GetTokenAsync();
        Assert.Equal(token!.ConnectorId, status.GetProperty("connectorId").GetString());
        // The raw access token must not appear anywhere in the state file's bytes.
        Assert.DoesNotContain(token.AccessToken, Encoding.UTF8.GetString(await File.ReadAllBytesAsync(Agent.StatePath)));

        await Quieto(agent);
        // Linking sets off exactly one upload for the company, and it is a full sync.
        Assert.Equal("full", Assert.Single(cloud.UploadsDe("01")).SyncType);
    }

    [Fact]
    public async Task Force_sync_needs_a_link_and_uploads_every_company_with_its_totals()
    {
        await using var cloud = await CloudStub.Start("FRC123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();

        // Forcing a sync before any link is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/setup/force-sync", null)).StatusCode);
        await Vincular(agent, "FRC123");

        var respuesta = await client.PostAsync("/api/setup/force-sync", null);
        var cuerpo = await respuesta.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, cuerpo.GetProperty("empresasOk").GetInt32());
        Assert.Equal("01", cuerpo.GetProperty("results")[0].GetProperty("empresaId").GetString());

        // C001 (3 invoices) and C002 (4) are the active customers with a balance; 3600 in all.
        var ultima = cloud.UploadsDe("01").Last();
        // Customers and invoices are counted from the upload's clientes array, and the total is
        // read from its resumen.
        Assert.Equal((2, 7, 3600m), (ultima.Clientes, ultima.Facturas, ultima.TotalCartera));
        // There are two uploads: the full sync after linking and the forced one.
        Assert.Equal(2, cloud.UploadsDe("01").Length);
    }

    [Fact]
    public async Task Registers_at_start_from_the_configured_code_and_stays_linked_after_a_restart()
    {
        await using var cloud = await CloudStub.Start("STA111");
        string? connectorId;
        await using (var primero = Agent.Con(erp, cloud.Settings(("Cloud:LinkCode", "STA111")), "01"))
        {
            // With Cloud:LinkCode configured, the agent registers on its own at start, so the test
            // polls the status until it shows as registered.
            var status = await Agent.Esperar(() => Status(primero.CreateClient()), s => s.GetProperty("isRegistered").GetBoolean());
            connectorId = status.GetProperty("connectorId").GetString();
            await Quieto(primero);
        }

        // The same state file, no link code: the token is read back and the start-up sync runs.
        var estado = await File.ReadAllBytesAsync(Agent.StatePath);
        await using var segundo = Agent.Con(erp, cloud.Settings(), "01");
        await File.WriteAllBytesAsync(Agent.StatePath, estado);
        var despues = await Status(segundo.CreateClient());
        Assert.True(despues.GetProperty("isRegistered").GetBoolean());
        Assert.Equal(connectorId, despues.GetProperty("connectorId").GetString());
        // The second upload is the second agent's start-up sync, made under the same connector id.
        Assert.Equal(2, (await Agent.Esperar(() => Task.FromResult(cloud.UploadsDe("01")), u => u.Length > 1)).Length);
        await Quieto(segundo);
    }

    [Fact]
    public async Task Diagnose_and_test_sync_report_what_the_cloud_answers()
    {
        await using var cloud = await CloudStub.Start("DGN123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();
        await Vincular(agent, "DGN123");

        // The link code is shown masked, with only its first two characters, and the authenticated
        // test call must get 200.
        var diagnostico = (await client.GetFromJsonAsync<JsonElement>("/api/setup/diagnose")).GetProperty("diagnostics");
        Assert.True(diagnostico.GetProperty("hasToken").GetBoolean());
        Assert.True(diagnostico.GetProperty("cloudConnectivity").GetProperty("reachable").GetBoolean());
        Assert.Equal(3600m, diagnostico.GetProperty("empresas").GetProperty("muestra")[0].GetProperty("totalCartera").GetDecimal());
        Assert.Equal("DG****", diagnostico.GetProperty("linkCode").GetProperty("code").GetString());
        Assert.Equal(200, diagnostico.GetProperty("authTest").GetProperty("statusCode").GetInt32());

        var prueba = await (await client.PostAsync("/api/setup/test-sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(200, prueba.GetProperty("statusCode").GetInt32());
        // The test sync carries no customers, so the cloud reports zero records processed.
        Assert.Contains("\"recordsProcessed\":0", prueba.GetProperty("responseBody").GetString());
    }

    [Fact]
    public async Task Unlink_clears_local_state_even_with_the_cloud_down_and_a_new_code_links_again()
    {
        var cloud = await CloudStub.Start("UNL111");
        var url = cloud.Url;
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();
        await Vincular(agent, "UNL111");
        // The cloud is stopped before unlinking, so the agent can only clear its local state and
        // must report that the cloud was not notified.
        await cloud.DisposeAsync();

        var unlink = await (await client.PostAsync("/api/setup/unlink", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(unlink.GetProperty("success").GetBoolean());
        Assert.False(unlink.GetProperty("cloudNotified").GetBoolean());
        Assert.False((await Status(client)).GetProperty("isRegistered").GetBoolean());

        // The new server listens on the same URL, so the agent's configured endpoint reaches it
        // and this unlink is notified.
        await using var otra = await CloudStub.Start("UNL222", url: url);
        await Vincular(agent, "UNL222");
        var notificado = await (await client.PostAsync("/api/setup/unlink", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(notificado.GetProperty("cloudNotified").GetBoolean());
    }

    [Fact]
    public async Task A_delta_cycle_over_two_companies_uploads_only_the_changed_one_and_heartbeats_go_out()
    {
        erp.CrearEmpresa("02");
        erp.Cliente("02", "B1", "Bravo", "A");
        erp.Factura("02", "B1", "B-1", 900m, diasVencido: 3);
        await using var cloud = await CloudStub.Start("DLT123");
        // Sync and heartbeat intervals of one minute keep the delta wait below 90 seconds; the
        // link code makes the agent register at start.
        await using var agent = Agent.Con(erp, cloud.Settings(("Cloud:LinkCode", "DLT123"),
            ("Cloud:SyncIntervalMinutes", "1"), ("Cloud:HeartbeatIntervalMinutes", "1")), "01", "02");
        var inicio = DateTime.UtcNow;
        agent.StartServer();
        await Quieto(agent);
        // Registration at start gives one full upload for each of the two companies.
        Assert.Equal(2, cloud.Store.Uploads.Count);

        // The 400 payment leaves 500 on company 02's 900 invoice. Company 01 is unchanged, so the
        // delta cycle uploads only 02.
        erp.Pago("02", "B1", "B-1", 400m);
        var delta = await Agent.Esperar(() => Task.FromResult(cloud.Store.Uploads.Where(u => u.SyncType == "delta").ToArray()),
            u => u.Length > 0, segundos: 90);

        await Quieto(agent);
        var subida = Assert.Single(delta);
        Assert.Equal(("02", 500m), (subida.EmpresaId, subida.TotalCartera));
        // The registration at start made the timers once: one heartbeat a minute, not two.
        await Agent.Esperar(() => Task.FromResult(cloud.Store.Heartbeats), h => h > 1, segundos: 5);
        // The heartbeat count may not exceed the whole minutes elapsed; after 2.5 minutes that is
        // at most 2, which a doubled timer would break.
        Assert.InRange(cloud.Store.Heartbeats, 1, (int)(DateTime.UtcNow - inicio).TotalMinutes);
    }

    [Fact]
    public async Task A_full_sync_uploads_every_customer_with_a_balance_past_the_first_thousand()
    {
        erp.CrearEmpresa("04");
        // This inserts 1001 active customers, each with one invoice of 10 due today, so the upload
        // must hold 1001 customers, 1001 invoices and 10010 in total.
        erp.Ejecutar("04", @"EXECUTE BLOCK AS DECLARE i INTEGER = 0; BEGIN
            WHILE (i < 1001) DO BEGIN
                INSERT INTO CLIE04 (CLAVE, NOMBRE, STATUS) VALUES ('K' || :i, 'Cliente ' || :i, 'A');
                INSERT INTO CUEN_M04 (CVE_CLIE, REFER, NO_FACTURA, TIPO_MOV, STATUS, IMPORTE, FECHA_APLI, FECHA_VENC, NUM_MONED)
                    VALUES ('K' || :i, 'R' || :i, 'R' || :i, 'C', 'A', 10, CURRENT_DATE, CURRENT_DATE, 1);
                i = i + 1;
            END
        END");
        await using var cloud = await CloudStub.Start("MIL123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "04");
        Assert.Equal(HttpStatusCode.OK, (await Link(agent.Cliente(), "MIL123")).StatusCode);
        // The larger company gets a longer wait for its full sync.
        await Quieto(agent, "04", segundos: 120);

        var subida = Assert.Single(cloud.UploadsDe("04"));
        Assert.Equal((1001, 1001, 10010m), (subida.Clientes, subida.Facturas, subida.TotalCartera));
    }

    [Fact]
    public async Task An_access_token_about_to_expire_is_refreshed_and_saved_before_uploading()
    {
        // A 60-second token lifetime makes the stored token one that must be refreshed before the
        // first upload.
        await using var cloud = await CloudStub.Start("RFR123", tokenLifetimeSeconds: 60);
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var client = agent.Cliente();
        await Link(client, "RFR123");
        var store = agent.Services.GetRequiredService<IStateStore>();
        var primero = (await store.GetTokenAsync())!.AccessToken;

        // The stand-in revokes the old access token on refresh, so the upload only passes with the new one.
        await Quieto(agent);
        Assert.Single(cloud.UploadsDe("01"));
        // The upload succeeds only after at least one refresh, and the stored access token must
        // have changed.
        Assert.True(cloud.Store.Refreshes >= 1);
        Assert.NotEqual(primero, (await store.GetTokenAsync())!.AccessToken);
        Assert.True((await store.GetEmpresaStateAsync("01"))!.LastSyncSuccess);
    }

    [Fact]
    public async Task CloudClient_reads_an_error_reply_as_Success_false_with_the_servers_error()
    {
        await using var cloud = await CloudStub.Start("ERR123");
        await using var agent = Agent.Con(erp, cloud.Settings(), "01");
        var cloudClient = agent.Services.GetRequiredService<ICloudClient>();

        // An unknown refresh token gets a 401 with INVALID_REFRESH_TOKEN, which comes back as a
        // response, not an exception.
        var refresh = await cloudClient.RefreshTokenAsync("no-es-un-token");
        Assert.Equal((false, "INVALID_REFRESH_TOKEN"), (refresh!.Success, refresh.ErrorCode));

        await Vincular(agent, "ERR123");
        // Revoking the access token on the server makes the next upload get a 401.
        // SyncCarteraAsync returns that reply with the server's UNAUTHORIZED code.
        cloud.Store.Revoke((await agent.Services.GetRequiredService<IStateStore>().GetTokenAsync())!.AccessToken);
        var sync = await cloudClient.SyncCarteraAsync(new CarteraSyncPayload
        {
            EmpresaId = "01", SyncType = "full", Timestamp = DateTime.UtcNow, Checksum = "x",
            Resumen = new CarteraResumenSync(), Antiguedad = [], Clientes = []
        });

        Assert.NotNull(sync);
        Assert.False(sync.Success);
        Assert.Equal("UNAUTHORIZED", sync.ErrorCode);
    }
}
