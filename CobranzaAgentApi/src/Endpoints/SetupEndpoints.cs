/*
 * Serves a setup web page and JSON routes that link this connector to a cloud service, unlink it,
 * force or diagnose data sync, and report status. The stored token is the common test of being
 * linked: status, force-sync, test-sync and diagnose all read it. Link stores a code and asks the
 * sync engine to register with it, and unlink clears all stored state. The page's script drives
 * the flow by calling status on load, then link or unlink with the key typed into its password
 * field. Handlers catch their own errors and answer with JSON or problem responses instead of
 * letting exceptions escape.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using CobranzaAgent.Core.Cloud.Configuration;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Interfaces;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Static holder of route handlers with no fields, so it keeps no state between requests; each
/// handler works only from the services, options and body that minimal-API binding passes in.
/// </summary>
public static class SetupEndpoints
{
    /// <summary>
    /// Called once at startup on the route builder. Handler parameters are bound per request:
    /// interfaces, options and loggers come from dependency injection, and the link request comes
    /// from the JSON body. Everything below is registered under the /api/setup prefix of the group.
    /// </summary>
    public static void MapSetupEndpoints(this IEndpointRouteBuilder app)
    {
        // Página HTML de setup
        app.MapGet("/setup", GetSetupPage)
            .WithName("SetupPage")
            .ExcludeFromDescription()
            .AllowAnonymous();

        // API Endpoints: only the status is anonymous; the rest need the X-API-Key header.
        var api = app.MapGroup("/api/setup")
            .WithTags("Setup")
            .WithOpenApi();

        // Anonymous so the page can show linked or unlinked state before any key is typed; it
        // exposes only whether a token exists and its connector id, never the token itself.
        api.MapGet("/status", GetCloudStatus)
            .WithName("GetCloudStatus")
            .WithSummary("Obtiene el estado de conexión con el Cloud")
            .AllowAnonymous();

        // This route and the ones below carry no AllowAnonymous, so whatever authorization the
        // host applies stays in force; the page sends its typed key in the X-API-Key header only
        // for link and unlink.
        api.MapPost("/link", LinkWithCloud)
            .WithName("LinkWithCloud")
            .WithSummary("Vincula el conector con el Cloud usando un código");

        api.MapPost("/unlink", UnlinkFromCloud)
            .WithName("UnlinkFromCloud")
            .WithSummary("Desvincula el conector del Cloud para permitir re-vinculación");

        api.MapPost("/force-sync", ForceSync)
            .WithName("ForceSync")
            .WithSummary("Fuerza sincronización inmediata de todas las empresas al Cloud");

        // A GET that changes no local state, though it does send a heartbeat POST to the cloud
        // when an access token is stored.
        api.MapGet("/diagnose", DiagnoseSync)
            .WithName("DiagnoseSync")
            .WithSummary("Diagnóstico detallado del estado de sincronización");

        api.MapPost("/test-sync", TestSync)
            .WithName("TestSync")
            .WithSummary("Prueba de sync con request mínima para diagnóstico");
    }

    /// <summary>
    /// Posts a minimal sync payload with the stored bearer token and echoes the cloud's raw answer,
    /// so auth or routing problems can be told apart from problems in real data. The endpoint
    /// itself returns 200 whenever the call completes, even if the cloud answered 401 or 500; the
    /// cloud's outcome is in statusCode and success.
    /// </summary>
    private static async Task<IResult> TestSync(
        IStateStore stateStore,
        IOptions<CloudConfig> cloudConfig,
        ILogger<Program> logger)
    {
        var config = cloudConfig.Value;
        var token = await stateStore.GetTokenAsync();

        // The token must exist and carry a non-empty access token; otherwise the handler answers
        // 400 without contacting the cloud.
        if (token == null || string.IsNullOrEmpty(token.AccessToken))
        {
            return Results.BadRequest(new { error = "No hay token de autenticación" });
        }

        // Request mínima para probar
        var testRequest = new
        {
            empresaId = "TEST",
            empresaNombre = "test",
            syncedAt = DateTime.UtcNow,
            connectorVersion = "test123",
            resumen = new { totalCartera = 0m, totalVencido = 0m, totalAlCorriente = 0m, totalClientes = 0, clientesConSaldo = 0 },
            clientes = Array.Empty<object>(),
            facturas = Array.Empty<object>()
        };

        try
        {
            // A new client per call, disposed when the using scope ends, with its own 30-second
            // timeout, base address and auth header.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            // Trimming and then adding one slash makes the base always end in exactly one '/', so
            // under URI resolution the relative path "api/sync/cartera" is appended after the
            // endpoint's last segment instead of replacing it.
            httpClient.BaseAddress = new Uri(config.Endpoint.TrimEnd('/') + "/");
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

            logger.LogInformation("TEST-SYNC: Enviando request a {Url}", config.Endpoint + "/api/sync/cartera");

            // The anonymous object is serialized with the web JSON defaults; its names are already
            // camelCase, so they go out as written, the decimal zeros as numbers and syncedAt as
            // an ISO-8601 string.
            var response = await httpClient.PostAsJsonAsync("api/sync/cartera", testRequest);
            var body = await response.Content.ReadAsStringAsync();

            // The whole cloud response body is written to the log at Information level.
            logger.LogInformation("TEST-SYNC: Response Status={Status}, Body={Body}", (int)response.StatusCode, body);

            // Only response.Headers are copied, not content headers such as Content-Type. A header
            // with several values becomes one comma-joined string, e.g. values "a" and "b" become
            // "a, b".
            var result = new
            {
                success = response.IsSuccessStatusCode,
                statusCode = (int)response.StatusCode,
                reasonPhrase = response.ReasonPhrase,
                responseHeaders = response.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                responseBody = body,
                requestUrl = config.Endpoint + "/api/sync/cartera"
            };

            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception lands here, including the 30-second timeout or an endpoint that is not
            // a valid absolute URI, and becomes a 500 problem response whose detail is the
            // exception message.
            logger.LogError(ex, "TEST-SYNC: Error");
            return Results.Problem(ex.Message, title: "Error en test-sync");
        }
    }

    #region HTML Page

    /// <summary>
    /// Served without authorization; the page text comes from the literal returned by GetSetupHtml
    /// and is sent as text/html.
    /// </summary>
    private static IResult GetSetupPage()
    {
        return Results.Content(GetSetupHtml(), "text/html");
    }

    #endregion

    #region API Endpoints

    /// <summary>
    /// A connector counts as registered only when a token record exists and its access token is
    /// non-empty. A record with an empty access token still reports isRegistered false, while its
    /// connectorId is returned as stored.
    /// </summary>
    private static async Task<IResult> GetCloudStatus(
        IOptions<CloudConfig> cloudConfig,
        IStateStore stateStore)
    {
        var config = cloudConfig.Value;

        // Leer TokenState completo del StateStore (unico source of truth)
        var tokenState = await stateStore.GetTokenAsync();

        // version is a fixed string here and again as connectorVersion in the diagnose response;
        // changing one does not change the other. The page shows it in its footer.
        return Results.Ok(new
        {
            endpoint = config.Endpoint,
            isRegistered = tokenState != null && !string.IsNullOrEmpty(tokenState.AccessToken),
            connectorId = tokenState?.ConnectorId,
            version = "2.1.1"
        });
    }

    /// <summary>
    /// Validates the code, stores it, then asks the sync engine to register with it right away.
    /// Answers 400 for a bad code or a failed registration, 200 with success true when registration
    /// worked, and a 500 problem when storing or registering throws.
    /// </summary>
    private static async Task<IResult> LinkWithCloud(
        [FromBody] LinkRequest request,
        ISyncEngine syncEngine,
        IStateStore stateStore,
        ILogger<Program> logger)
    {
        // Null, empty and whitespace-only codes stop here, so the length check below never sees
        // null.
        if (string.IsNullOrWhiteSpace(request.LinkCode))
        {
            return Results.BadRequest(new { error = "El código de vinculación es requerido" });
        }

        // Length is checked on the raw value before any trimming or case change: "abc 12" passes
        // with six characters, while " ABC123" with a leading space is rejected at seven.
        if (request.LinkCode.Length != 6)
        {
            return Results.BadRequest(new { error = "El código debe tener 6 caracteres" });
        }

        // Invariant upper-casing makes codes case-insensitive: "ab12cd" becomes "AB12CD". This
        // uppercase form is what gets stored, registered, logged and echoed back.
        var linkCode = request.LinkCode.ToUpperInvariant();

        try
        {
            // Guardar el código localmente - el SyncEngine lo leerá en su próximo ciclo
            await stateStore.SaveLinkCodeAsync(linkCode);
            logger.LogInformation("Código de vinculación guardado: {Code}", linkCode);

            // Intentar registrar inmediatamente
            var (success, error) = await syncEngine.TryRegisterAsync(linkCode);

            // The code was saved before TryRegisterAsync ran, so it stays in the store whether
            // registration succeeds or fails.
            if (success)
            {
                logger.LogInformation("✓ Registro exitoso con código: {Code}", linkCode);
                return Results.Ok(new
                {
                    success = true,
                    message = "Conector vinculado exitosamente. La sincronización comenzará automáticamente.",
                    linkCode = linkCode
                });
            }
            else
            {
                logger.LogWarning("✗ Registro fallido con código {Code}: {Error}", linkCode, error);
                // A failed registration is a 400 with success false; a null error from the engine
                // falls back to a generic message. The page shows data.error from this body.
                return Results.BadRequest(new
                {
                    success = false,
                    error = error ?? "Error desconocido al registrar",
                    linkCode = linkCode
                });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error al vincular con código: {Code}", linkCode);
            // The detail carries the exception message; the page falls back to data.detail when
            // there is no error field.
            return Results.Problem(ex.Message, title: "Error de vinculación");
        }
    }

    /// <summary>
    /// Tells the cloud first and then wipes local state, so a later link starts from an empty
    /// store. The result reports whether the cloud side was told.
    /// </summary>
    private static async Task<IResult> UnlinkFromCloud(
        IStateStore stateStore,
        ICloudClient cloudClient,
        ILogger<Program> logger)
    {
        // If NotifyUnlinkAsync throws instead of returning false, control jumps to the catch and
        // ClearAllAsync is never reached, so local state is kept and a 500 problem is returned.
        try
        {
            logger.LogInformation("Desvinculando conector del Cloud...");

            // 1. Notificar al cloud que estamos desvinculando
            var notified = await cloudClient.NotifyUnlinkAsync("user_requested");
            // false means the notification did not succeed without an exception; the handler logs
            // a warning and continues to the local clear.
            if (notified)
            {
                logger.LogInformation("Cloud notificado del unlink");
            }
            else
            {
                logger.LogWarning("No se pudo notificar al cloud (continuando con unlink local)");
            }

            // 2. Limpiar estado local SIEMPRE (incluso si el cloud no respondió)
            await stateStore.ClearAllAsync();

            logger.LogInformation("✓ Conector desvinculado exitosamente");

            // success is true whenever local clearing completed; cloudNotified separately reports
            // whether the cloud confirmed. The page reloads after this answer to show the link
            // form again.
            return Results.Ok(new
            {
                success = true,
                message = "Conector desvinculado. Ahora puedes vincularlo con un nuevo código.",
                cloudNotified = notified
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error al desvincular conector");
            return Results.Problem(ex.Message, title: "Error al desvincular");
        }
    }

    /// <summary>
    /// Checks that a token is stored, then syncs every discovered empresa one after another and
    /// returns per-empresa results with totals.
    /// </summary>
    private static async Task<IResult> ForceSync(
        ISyncEngine syncEngine,
        IEmpresaDiscoveryService empresaService,
        IStateStore stateStore,
        ILogger<Program> logger)
    {
        // Verificar que estamos vinculados ANTES de intentar sync
        var tokenState = await stateStore.GetTokenAsync();
        // The same linked test as the status route; when it fails the handler answers 400 without
        // calling discovery or the engine.
        if (tokenState == null || string.IsNullOrEmpty(tokenState.AccessToken))
        {
            return Results.BadRequest(new
            {
                success = false,
                error = "Conector no vinculado. Vincule primero con un código de 6 dígitos."
            });
        }

        try
        {
            logger.LogInformation("=== FORCE SYNC: Iniciando sincronización manual ===");

            // An exception from discovery skips the loop and reaches the outer catch, giving a 500
            // problem with no per-empresa results.
            var empresas = await empresaService.ObtenerEmpresasAsync();
            var results = new List<object>();
            var errores = 0;

            // The awaits run sequentially, and each empresa has its own try, so one that throws is
            // recorded and the loop moves on to the next.
            foreach (var empresa in empresas)
            {
                try
                {
                    logger.LogInformation("FORCE SYNC: Sincronizando empresa {EmpresaId}...", empresa.Id);
                    // Only an exception counts as an error; a normal return from ForceSyncAsync is
                    // reported as success.
                    await syncEngine.ForceSyncAsync(empresa.Id);
                    results.Add(new { empresaId = empresa.Id, success = true });
                    logger.LogInformation("FORCE SYNC: Empresa {EmpresaId} completada", empresa.Id);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "FORCE SYNC: Error en empresa {EmpresaId}", empresa.Id);
                    // A failed entry carries the exception message in error; successful entries
                    // have no error field.
                    results.Add(new { empresaId = empresa.Id, success = false, error = ex.Message });
                    errores++;
                }
            }

            logger.LogInformation(
                "=== FORCE SYNC: Completado. {OK} ok, {Errors} errores ===",
                empresas.Count - errores, errores);

            // Totals are derived from the list count: with 5 empresas of which 2 throw, empresasOk
            // is 3, empresasConError is 2 and success is false, yet the HTTP status is still 200.
            // With no empresas, both counts are 0 and success is true.
            return Results.Ok(new
            {
                success = errores == 0,
                message = $"Sync completado: {empresas.Count - errores} empresas sincronizadas, {errores} errores",
                empresasOk = empresas.Count - errores,
                empresasConError = errores,
                results
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "FORCE SYNC: Error general");
            return Results.Problem(ex.Message, title: "Error en sincronización forzada");
        }
    }

    /// <summary>
    /// Collects independent checks in a fixed order: token flags, cloud config, reachability, a
    /// sample of empresas, pending link code and an authenticated call. The two HTTP checks and
    /// each empresa summary catch their own exceptions and record the message under their key, so
    /// one failure does not hide the others. The state store reads and empresa discovery are not
    /// wrapped, so an exception there ends the request instead.
    /// </summary>
    private static async Task<IResult> DiagnoseSync(
        IStateStore stateStore,
        IOptions<CloudConfig> cloudConfig,
        IEmpresaDiscoveryService empresaService,
        ICarteraService carteraService,
        ILogger<Program> logger)
    {
        var config = cloudConfig.Value;
        var diagnostics = new Dictionary<string, object>();

        // 1. Estado del token
        var token = await stateStore.GetTokenAsync();
        // hasToken is true for any stored record, even one with an empty access token; tokenInfo
        // reports only flags, the access token's length and expiry data, never the token text.
        diagnostics["hasToken"] = token != null;
        if (token != null)
        {
            diagnostics["tokenInfo"] = new
            {
                connectorId = token.ConnectorId,
                hasAccessToken = !string.IsNullOrEmpty(token.AccessToken),
                accessTokenLength = token.AccessToken?.Length ?? 0,
                hasRefreshToken = !string.IsNullOrEmpty(token.RefreshToken),
                expiresAt = token.ExpiresAtUtc,
                isExpired = token.IsExpired,
                needsRefresh = token.NeedsRefresh
            };
        }

        // 2. Configuración cloud
        diagnostics["cloudConfig"] = new
        {
            endpoint = config.Endpoint,
            syncIntervalMinutes = config.SyncIntervalMinutes,
            heartbeatIntervalMinutes = config.HeartbeatIntervalMinutes
        };

        // 3. Test de conectividad
        try
        {
            // A separate client with a 10-second timeout and no auth header; it requests an
            // absolute URL, so no base address is set.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            var testResponse = await httpClient.GetAsync(config.Endpoint.TrimEnd('/') + "/health");
            // Any HTTP answer counts as reachable, including 404 or 500; only an exception such as
            // a refused connection, a name lookup failure or the timeout sets reachable false.
            diagnostics["cloudConnectivity"] = new
            {
                reachable = true,
                statusCode = (int)testResponse.StatusCode,
                isSuccess = testResponse.IsSuccessStatusCode
            };
        }
        catch (Exception ex)
        {
            diagnostics["cloudConnectivity"] = new
            {
                reachable = false,
                error = ex.Message
            };
        }

        // 4. Empresas disponibles
        var empresas = await empresaService.ObtenerEmpresasAsync();
        var empresasInfo = new List<object>();
        // At most the first three empresas are summarized, so the number of cartera queries stays
        // bounded; total still reports the full count.
        foreach (var empresa in empresas.Take(3))
        {
            try
            {
                var resumen = await carteraService.ObtenerResumenAsync(empresa.Id);
                // hasData follows TotalFacturas alone: a summary with 0 facturas reports false
                // regardless of its other figures.
                empresasInfo.Add(new
                {
                    empresaId = empresa.Id,
                    hasData = resumen.TotalFacturas > 0,
                    totalFacturas = resumen.TotalFacturas,
                    totalCartera = resumen.TotalCartera,
                    clientesConSaldo = resumen.ClientesConSaldo
                });
            }
            catch (Exception ex)
            {
                empresasInfo.Add(new
                {
                    empresaId = empresa.Id,
                    error = ex.Message
                });
            }
        }
        diagnostics["empresas"] = new
        {
            total = empresas.Count,
            muestra = empresasInfo
        };

        // 5. Link code pendiente
        var linkCode = await stateStore.GetLinkCodeAsync();
        // Shows only the first two characters: a stored "AB12CD" is reported as "AB****". Codes
        // saved through the link route always have six characters.
        diagnostics["linkCode"] = new
        {
            hasPending = !string.IsNullOrEmpty(linkCode),
            code = !string.IsNullOrEmpty(linkCode) ? linkCode[..2] + "****" : null
        };

        // 6. Test de autenticación específica
        if (token != null && !string.IsNullOrEmpty(token.AccessToken))
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                // The bearer header is set on this client only and is sent with the heartbeat POST
                // below, whose JSON body is fixed.
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token.AccessToken);

                // Intentar un endpoint que requiere auth (heartbeat es el más simple)
                var testResponse = await httpClient.PostAsync(
                    config.Endpoint.TrimEnd('/') + "/api/connectors/heartbeat",
                    new StringContent("{\"status\":\"healthy\",\"uptimeSeconds\":1}", Encoding.UTF8, "application/json"));

                var responseContent = await testResponse.Content.ReadAsStringAsync();

                // success only means the answer was not 401, so 403, 404 or 500 all report true;
                // read statusCode as well. responsePreview keeps bodies of up to 200 characters
                // unchanged, and a 250-character body becomes its first 200 characters followed by
                // "...".
                diagnostics["authTest"] = new
                {
                    statusCode = (int)testResponse.StatusCode,
                    success = testResponse.StatusCode != System.Net.HttpStatusCode.Unauthorized,
                    responsePreview = responseContent.Length > 200
                        ? responseContent[..200] + "..."
                        : responseContent
                };
            }
            catch (Exception ex)
            {
                diagnostics["authTest"] = new
                {
                    error = ex.Message
                };
            }
        }

        // timestamp is taken when the response is built, in UTC, and the diagnostics dictionary is
        // serialized as a nested object keyed by step name.
        return Results.Ok(new
        {
            timestamp = DateTime.UtcNow,
            connectorVersion = "2.1.1",
            diagnostics
        });
    }

    #endregion

    #region HTML/CSS/JS

    /// <summary>
    /// Verbatim string: doubled quotes come out as single quotes, and with no interpolation the CSS
    /// and script braces stay literal. On load the script calls loadStatus(false), which switches
    /// to the linked panel when status reports registered. The code field keeps only A-Z and 0-9 as
    /// typed, and the script rejects anything but six characters before posting to link with the
    /// X-API-Key from the password field. A successful link shows the linked panel and reloads
    /// status; errors show data.error or data.detail. Unlink asks for confirmation, posts, then
    /// reloads the page after 1.5 seconds.
    /// </summary>
    private static string GetSetupHtml() => @"<!DOCTYPE html>
<html lang=""es"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Cash Control - Configuracion Conector</title>
    <style>
        * { box-sizing: border-box; margin: 0; padding: 0; }
        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            background: linear-gradient(135deg, #10B981 0%, #047857 100%);
            min-height: 100vh;
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 20px;
        }
        .card {
            background: white;
            border-radius: 16px;
            box-shadow: 0 20px 60px rgba(0,0,0,0.3);
            max-width: 480px;
            width: 100%;
            overflow: hidden;
        }
        .header {
            background: #065F46;
            color: white;
            padding: 24px;
            text-align: center;
        }
        .header h1 { font-size: 24px; margin-bottom: 8px; }
        .header p { opacity: 0.8; font-size: 14px; }
        .content { padding: 32px; }
        .status {
            background: #f8f9fa;
            border-radius: 12px;
            padding: 16px;
            margin-bottom: 24px;
        }
        .status-row {
            display: flex;
            justify-content: space-between;
            padding: 8px 0;
            border-bottom: 1px solid #eee;
        }
        .status-row:last-child { border-bottom: none; }
        .status-label { color: #666; font-size: 14px; }
        .status-value { font-weight: 600; font-size: 14px; }
        .status-value.online { color: #22c55e; }
        .status-value.offline { color: #ef4444; }
        .status-value.pending { color: #f59e0b; }
        .form-group { margin-bottom: 20px; }
        .form-group label {
            display: block;
            margin-bottom: 8px;
            font-weight: 500;
            color: #333;
        }
        .code-input {
            width: 100%;
            padding: 16px;
            font-size: 24px;
            font-family: monospace;
            text-align: center;
            letter-spacing: 8px;
            border: 2px solid #e2e8f0;
            border-radius: 12px;
            text-transform: uppercase;
            transition: border-color 0.2s;
        }
        .code-input:focus {
            outline: none;
            border-color: #10B981;
        }
        .code-input::placeholder {
            letter-spacing: 4px;
            color: #cbd5e1;
        }
        .btn {
            width: 100%;
            padding: 16px;
            font-size: 16px;
            font-weight: 600;
            border: none;
            border-radius: 12px;
            cursor: pointer;
            transition: all 0.2s;
        }
        .btn-primary {
            background: linear-gradient(135deg, #10B981 0%, #047857 100%);
            color: white;
        }
        .btn-primary:hover { transform: translateY(-2px); box-shadow: 0 4px 12px rgba(16, 185, 129, 0.4); }
        .btn-primary:disabled { opacity: 0.6; cursor: not-allowed; transform: none; }
        .btn-danger {
            background: #ef4444;
            color: white;
        }
        .btn-danger:hover { background: #dc2626; }
        .btn-danger:disabled { opacity: 0.6; cursor: not-allowed; }
        .message {
            padding: 12px 16px;
            border-radius: 8px;
            margin-top: 16px;
            font-size: 14px;
        }
        .message.success { background: #dcfce7; color: #166534; }
        .message.error { background: #fee2e2; color: #991b1b; }
        .message.info { background: #dbeafe; color: #1e40af; }
        .help {
            margin-top: 24px;
            padding-top: 24px;
            border-top: 1px solid #eee;
            font-size: 13px;
            color: #666;
        }
        .help a { color: #10B981; }
        .version {
            text-align: center;
            padding: 16px;
            color: #999;
            font-size: 12px;
            background: #f8f9fa;
        }
        .linked-message {
            text-align: center;
            padding: 20px;
            background: #dcfce7;
            border-radius: 12px;
            color: #166534;
        }
        .linked-message h3 { margin-bottom: 8px; }
        .linked-message .success-icon {
            width: 64px;
            height: 64px;
            background: #22c55e;
            border-radius: 50%;
            display: flex;
            align-items: center;
            justify-content: center;
            margin: 0 auto 16px;
        }
        .linked-message .success-icon svg {
            width: 32px;
            height: 32px;
            stroke: white;
        }
        .progress-container {
            margin-top: 20px;
            padding: 16px;
            background: #f0f9ff;
            border-radius: 12px;
            border: 1px solid #bae6fd;
        }
        .progress-title {
            font-weight: 600;
            color: #0369a1;
            margin-bottom: 12px;
            display: flex;
            align-items: center;
            gap: 8px;
        }
        .spinner {
            width: 18px;
            height: 18px;
            border: 2px solid #0369a1;
            border-top-color: transparent;
            border-radius: 50%;
            animation: spin 1s linear infinite;
        }
        @keyframes spin { to { transform: rotate(360deg); } }
        .progress-steps { list-style: none; }
        .progress-step {
            padding: 8px 0;
            display: flex;
            align-items: center;
            gap: 10px;
            font-size: 14px;
            color: #64748b;
        }
        .progress-step.done { color: #22c55e; }
        .progress-step.active { color: #0369a1; font-weight: 500; }
        .step-icon {
            width: 20px;
            height: 20px;
            border-radius: 50%;
            display: flex;
            align-items: center;
            justify-content: center;
            font-size: 12px;
        }
        .progress-step.done .step-icon { background: #22c55e; color: white; }
        .progress-step.active .step-icon { background: #0369a1; color: white; }
        .progress-step.pending .step-icon { background: #e2e8f0; color: #94a3b8; }
        .hidden { display: none; }
    </style>
</head>
<body>
    <div class=""card"">
        <div class=""header"">
            <h1>Cash Control</h1>
            <p>Conector ASPEL - Configuracion</p>
        </div>
        <div class=""content"">
            <div class=""status"" id=""status"">
                <div class=""status-row"">
                    <span class=""status-label"">Estado</span>
                    <span class=""status-value"" id=""registeredStatus"">Verificando...</span>
                </div>
            </div>

            <div class=""form-group"">
                <label for=""apiKey"">API Key del agente</label>
                <input type=""password"" id=""apiKey"" class=""code-input"" style=""font-size: 16px; letter-spacing: normal;"" autocomplete=""off"">
            </div>

            <div id=""linkForm"">
                <div class=""form-group"" id=""codeInputGroup"">
                    <label for=""linkCode"">Codigo de Vinculacion</label>
                    <input type=""text"" id=""linkCode"" class=""code-input""
                           maxlength=""6"" placeholder=""ABC123"" autocomplete=""off"">
                </div>
                <button type=""button"" id=""linkBtn"" class=""btn btn-primary"">
                    Vincular con Cloud
                </button>
                <div id=""message""></div>
                <div id=""progressContainer"" class=""hidden"">
                    <div class=""progress-container"">
                        <div class=""progress-title"">
                            <div class=""spinner""></div>
                            <span>Vinculando conector...</span>
                        </div>
                        <ul class=""progress-steps"">
                            <li class=""progress-step done"" id=""step1"">
                                <span class=""step-icon"">&#10003;</span>
                                <span>Codigo recibido</span>
                            </li>
                            <li class=""progress-step pending"" id=""step2"">
                                <span class=""step-icon"">&#9679;</span>
                                <span>Conectando al cloud...</span>
                            </li>
                            <li class=""progress-step pending"" id=""step3"">
                                <span class=""step-icon"">&#9675;</span>
                                <span>Registrando conector</span>
                            </li>
                            <li class=""progress-step pending"" id=""step4"">
                                <span class=""step-icon"">&#9675;</span>
                                <span>Configurando sincronizacion</span>
                            </li>
                        </ul>
                    </div>
                </div>
            </div>

            <div id=""linkedContainer"" class=""hidden"">
                <div class=""linked-message"">
                    <div class=""success-icon"">
                        <svg fill=""none"" viewBox=""0 0 24 24"" stroke-width=""3"">
                            <path stroke-linecap=""round"" stroke-linejoin=""round"" d=""M5 13l4 4L19 7"" />
                        </svg>
                    </div>
                    <h3 id=""linkedTitle"">Conector Vinculado</h3>
                    <p id=""linkedMessage"">Este conector esta conectado con Cash Control.</p>
                </div>
                <button type=""button"" id=""unlinkBtn"" class=""btn btn-danger"" style=""margin-top: 20px;"">
                    Desvincular Conector
                </button>
                <div id=""unlinkMessage""></div>
            </div>

            <div class=""help"" id=""helpSection"">
                <strong>Como obtener el codigo?</strong><br>
                1. Inicia sesion en Cash Control<br>
                2. Ve a Configuracion - Conectores<br>
                3. Haz clic en ""Vincular nuevo conector""
            </div>
        </div>
        <div class=""version"" id=""versionInfo"">Cargando...</div>
    </div>

    <script>
        let pollingInterval = null;
        let pollCount = 0;
        const MAX_POLL_COUNT = 30;

        function updateStep(stepNum) {
            for (let i = 1; i <= 4; i++) {
                const el = document.getElementById('step' + i);
                const icon = el.querySelector('.step-icon');
                el.className = 'progress-step ';
                if (i < stepNum) {
                    el.className += 'done';
                    icon.textContent = '\u2713';
                } else if (i === stepNum) {
                    el.className += 'active';
                    icon.textContent = '\u25CF';
                } else {
                    el.className += 'pending';
                    icon.textContent = '\u25CB';
                }
            }
        }

        function showProgress() {
            document.getElementById('progressContainer').classList.remove('hidden');
            document.getElementById('codeInputGroup').classList.add('hidden');
            document.getElementById('linkBtn').classList.add('hidden');
        }

        function hideProgress() {
            document.getElementById('progressContainer').classList.add('hidden');
            document.getElementById('codeInputGroup').classList.remove('hidden');
            document.getElementById('linkBtn').classList.remove('hidden');
        }

        function showLinkedState(isNewlyLinked) {
            document.getElementById('linkForm').classList.add('hidden');
            document.getElementById('linkedContainer').classList.remove('hidden');
            document.getElementById('helpSection').classList.add('hidden');

            const title = document.getElementById('linkedTitle');
            const msg = document.getElementById('linkedMessage');

            if (isNewlyLinked) {
                title.textContent = 'Vinculacion Exitosa!';
                msg.textContent = 'El conector esta conectado. La sincronizacion comenzara automaticamente.';
            } else {
                title.textContent = 'Conector Vinculado';
                msg.textContent = 'Este conector ya esta conectado con Cash Control.';
            }
        }

        async function loadStatus(checkForNewLink) {
            try {
                const res = await fetch('/api/setup/status');
                const data = await res.json();

                const registeredEl = document.getElementById('registeredStatus');
                registeredEl.textContent = data.isRegistered ? 'Vinculado' : 'Sin vincular';
                registeredEl.className = 'status-value ' + (data.isRegistered ? 'online' : 'pending');

                document.getElementById('versionInfo').textContent = 'Cash Control Conector v' + data.version;

                if (data.isRegistered) {
                    if (pollingInterval) {
                        clearInterval(pollingInterval);
                        pollingInterval = null;
                    }
                    showLinkedState(checkForNewLink === true);
                    return true;
                }
                return false;
            } catch (e) {
                const el = document.getElementById('registeredStatus');
                el.textContent = 'Error de conexion';
                el.className = 'status-value offline';
                return false;
            }
        }

        async function linkWithCloud() {
            const code = document.getElementById('linkCode').value.trim().toUpperCase();
            const btn = document.getElementById('linkBtn');
            const msg = document.getElementById('message');

            if (code.length !== 6) {
                msg.className = 'message error';
                msg.textContent = 'El codigo debe tener 6 caracteres';
                return;
            }

            btn.disabled = true;
            btn.textContent = 'Vinculando...';
            msg.className = 'message info';
            msg.textContent = 'Guardando codigo...';

            try {
                const res = await fetch('/api/setup/link', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json', 'X-API-Key': document.getElementById('apiKey').value },
                    body: JSON.stringify({ linkCode: code })
                });

                const data = await res.json();

                if (res.ok && data.success) {
                    // Registro exitoso - mostrar estado vinculado inmediatamente
                    msg.className = 'message success';
                    msg.textContent = data.message || 'Vinculacion exitosa!';
                    showLinkedState(true);
                    await loadStatus(true);
                } else {
                    msg.className = 'message error';
                    msg.textContent = data.error || data.detail || 'Error al vincular';
                    btn.disabled = false;
                    btn.textContent = 'Vincular con Cloud';
                }
            } catch (e) {
                msg.className = 'message error';
                msg.textContent = 'Error de conexion';
                btn.disabled = false;
                btn.textContent = 'Vincular con Cloud';
            }
        }

        document.getElementById('linkCode').addEventListener('input', function() {
            this.value = this.value.toUpperCase().replace(/[^A-Z0-9]/g, '');
        });

        document.getElementById('linkCode').addEventListener('keypress', function(e) {
            if (e.key === 'Enter') linkWithCloud();
        });

        document.getElementById('linkBtn').addEventListener('click', linkWithCloud);

        async function unlinkFromCloud() {
            const btn = document.getElementById('unlinkBtn');
            const msg = document.getElementById('unlinkMessage');

            if (!confirm('¿Estas seguro de que deseas desvincular este conector? Podras vincularlo nuevamente con un nuevo codigo.')) {
                return;
            }

            btn.disabled = true;
            btn.textContent = 'Desvinculando...';

            try {
                const res = await fetch('/api/setup/unlink', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json', 'X-API-Key': document.getElementById('apiKey').value }
                });

                const data = await res.json();

                if (res.ok && data.success) {
                    msg.className = 'message success';
                    msg.textContent = data.message;
                    // Reload page to show link form
                    setTimeout(() => window.location.reload(), 1500);
                } else {
                    msg.className = 'message error';
                    msg.textContent = data.error || 'Error al desvincular';
                    btn.disabled = false;
                    btn.textContent = 'Desvincular Conector';
                }
            } catch (e) {
                msg.className = 'message error';
                msg.textContent = 'Error de conexion';
                btn.disabled = false;
                btn.textContent = 'Desvincular Conector';
            }
        }

        document.getElementById('unlinkBtn')?.addEventListener('click', unlinkFromCloud);

        loadStatus(false);
    </script>
</body>
</html>";

    #endregion
}
