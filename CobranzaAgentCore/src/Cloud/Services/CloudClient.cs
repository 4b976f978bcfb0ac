/*
 * Sends the agent's registration, cartera uploads, heartbeats, token refreshes and unlink notices
 * to the cloud as JSON POSTs over one HttpClient built from CloudConfig. Tokens live in
 * IStateStore. Registration and refresh save them, and every authenticated call first goes through
 * GetAccessTokenAsync, which refreshes a token that needs it. PostAsync turns any HTTP answer into
 * a typed response, using a factory from the caller to build the error case. So only transport
 * failures and cancellation escape as exceptions, and SyncCarteraAsync retries the transport
 * failures.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using CobranzaAgent.Core.Cloud.Configuration;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Cloud.Models;
using CobranzaAgent.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CobranzaAgent.Core.Cloud.Services;

/// <summary>
/// Cliente HTTP de CobranzaCloud. Un error del servidor vuelve como respuesta con Success false y
/// el errorCode/errorMessage del servidor (o el estado HTTP), nunca como null.
/// </summary>
public class CloudClient : ICloudClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, which is why replies with
    /// linkCode, errorCode and similar names map onto the PascalCase models.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IStateStore _stateStore;
    private readonly AgentConfig _agentConfig;
    private readonly CloudConfig _config;
    private readonly ILogger<CloudClient> _logger;

    public CloudClient(
        IStateStore stateStore,
        AgentConfig agentConfig,
        IOptions<CloudConfig> config,
        ILogger<CloudClient> logger)
    {
        _stateStore = stateStore;
        _agentConfig = agentConfig;
        _config = config.Value;
        _logger = logger;
        // The trailing slash on BaseAddress makes relative paths such as "api/sync/cartera" append
        // to it rather than replace its last segment. The timeout applies to each request.
        _http = new HttpClient
        {
            BaseAddress = new Uri(_config.Endpoint.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(_config.TimeoutSeconds)
        };
    }

    public async Task<RegistrationResponse?> RegisterAsync(string linkCode, CancellationToken ct = default)
    {
        // The request describes this machine and each active company. BaseDatos carries the file
        // path when RutaArchivo is set and otherwise the database name.
        var request = new RegistrationRequest
        {
            LinkCode = linkCode,
            MachineFingerprint = Environment.MachineName,
            ConnectorName = Environment.MachineName,
            ConnectorVersion = "2.1.1",
            Tipo = "aspel-sae",
            Empresas = _agentConfig.ObtenerEmpresasActivas()
                .Select(e => new EmpresaInfo
                {
                    Id = e.Id,
                    Nombre = e.Nombre,
                    BaseDatos = e.Conexion.RutaArchivo ?? e.Conexion.BaseDatos
                })
                .ToList(),
            InstallationId = await _stateStore.GetInstallationIdAsync()
        };

        // No access token is sent, since registration is what issues the first one.
        var response = await PostAsync("api/connectors/register", request, null, false,
            (code, message) => new RegistrationResponse { ErrorCode = code, ErrorMessage = message }, ct);

        // Tokens are saved only when the reply carries them, so a failed registration leaves the
        // stored state untouched.
        if (response.Tokens is { } tokens)
        {
            await _stateStore.SaveTokenAsync(tokens);
        }

        return response;
    }

    public async Task<SyncResponse?> SyncCarteraAsync(CarteraSyncPayload payload, CancellationToken ct = default)
    {
        // The token is fetched, and refreshed if needed, once before the retry loop, so every
        // retry reuses it.
        var accessToken = await GetAccessTokenAsync(ct);
        if (accessToken == null)
        {
            return new SyncResponse { ErrorCode = "NOT_LINKED", ErrorMessage = "Conector no vinculado" };
        }

        // Only a failure to reach the cloud is retried; an answer, even an error, is returned.
        for (var intento = 0; ; intento++)
        {
            try
            {
                return await PostAsync("api/sync/cartera", payload, accessToken, _config.EnableCompression,
                    (code, message) => new SyncResponse { ErrorCode = code, ErrorMessage = message }, ct);
            }
            catch (HttpRequestException ex) when (intento < _config.RetryCount)
            {
                // With RetryCount 3, the post runs at most four times, waiting 1, 2 and 3 seconds
                // between attempts. On the fourth failure the filter is false and the
                // HttpRequestException reaches the caller; RetryCount 0 means one attempt only. An
                // HttpClient timeout surfaces as TaskCanceledException, so it is not retried.
                _logger.LogWarning("Sync de empresa {EmpresaId} falló ({Error}), reintento {Intento} de {Total}",
                    payload.EmpresaId, ex.Message, intento + 1, _config.RetryCount);
                await Task.Delay(TimeSpan.FromSeconds(intento + 1), ct);
            }
        }
    }

    public async Task<HeartbeatResponse?> HeartbeatAsync(HeartbeatPayload payload, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct);
        if (accessToken == null)
        {
            return new HeartbeatResponse { ErrorCode = "NOT_LINKED", ErrorMessage = "Conector no vinculado" };
        }

        return await PostAsync("api/connectors/heartbeat", payload, accessToken, false,
            (code, message) => new HeartbeatResponse { ErrorCode = code, ErrorMessage = message }, ct);
    }

    /// <summary>
    /// This call needs no access token. The anonymous object serializes as {"refreshToken": ...}
    /// under the camelCase options.
    /// </summary>
    public async Task<TokenRefreshResponse?> RefreshTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        return await PostAsync("api/connectors/refresh", new { refreshToken }, null, false,
            (code, message) => new TokenRefreshResponse { ErrorCode = code, ErrorMessage = message }, ct);
    }

    /// <summary>
    /// Unlike the other calls, this one never refreshes the token and never throws. It uses the
    /// stored access token as it is, ignores the reply body, and returns false when there is no
    /// token or on any exception, cancellation included.
    /// </summary>
    public async Task<bool> NotifyUnlinkAsync(string reason = "user_requested", CancellationToken ct = default)
    {
        try
        {
            var token = await _stateStore.GetTokenAsync();
            if (token == null)
                return false;

            using var request = CrearRequest("api/connectors/unlink", new { reason }, token.AccessToken, false);
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("No se pudo notificar el unlink al cloud: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Token de acceso guardado, refrescado antes si está por expirar; null sin vinculación.
    /// </summary>
    private async Task<string?> GetAccessTokenAsync(CancellationToken ct)
    {
        var token = await _stateStore.GetTokenAsync();
        if (token == null)
            return null;

        // If the refresh fails, the old access token is still returned. The call then goes ahead
        // and the server's rejection comes back as an error response rather than an exception.
        if (token.NeedsRefresh)
        {
            var refresh = await RefreshTokenAsync(token.RefreshToken, ct);
            if (refresh?.Token is { } nuevo)
            {
                await _stateStore.SaveTokenAsync(nuevo);
                _logger.LogInformation("Token de acceso refrescado");
                return nuevo.AccessToken;
            }
            _logger.LogWarning("No se pudo refrescar el token: [{Code}] {Message}", refresh?.ErrorCode, refresh?.ErrorMessage);
        }

        return token.AccessToken;
    }

    /// <summary>
    /// On success the whole body is read as T; a body of literally null falls back to the factory
    /// with the status code and "Respuesta vacía del cloud". Otherwise the body is tried as an
    /// error reply.
    /// </summary>
    private async Task<T> PostAsync<T>(
        string path,
        object body,
        string? accessToken,
        bool compress,
        Func<string, string, T> crearError,
        CancellationToken ct)
    {
        using var request = CrearRequest(path, body, accessToken, compress);
        using var response = await _http.SendAsync(request, ct);
        var texto = await response.Content.ReadAsStringAsync(ct);

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<T>(texto, JsonOptions)
                   ?? crearError(((int)response.StatusCode).ToString(), "Respuesta vacía del cloud");
        }

        // For example, a 401 with {"errorCode":"UNAUTHORIZED",...} yields code UNAUTHORIZED and
        // the server's message. A 502 with an HTML body yields code "502" and the reason phrase,
        // or the status name if there is none.
        ErrorReply? error = null;
        try
        {
            error = JsonSerializer.Deserialize<ErrorReply>(texto, JsonOptions);
        }
        catch (JsonException)
        {
            // The body is not JSON; the HTTP status stands in for the error.
        }

        _logger.LogWarning("Cloud respondió {Status} en {Path}", (int)response.StatusCode, path);
        return crearError(
            error?.ErrorCode ?? ((int)response.StatusCode).ToString(),
            error?.ErrorMessage ?? response.ReasonPhrase ?? response.StatusCode.ToString());
    }

    private static HttpRequestMessage CrearRequest(string path, object body, string? accessToken, bool compress)
    {
        // Using the runtime type keeps the properties of anonymous objects passed as object.
        var json = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonOptions);
        HttpContent content;
        if (compress)
        {
            using var buffer = new MemoryStream();
            // The inner using closes the GZipStream before ToArray, which flushes the last
            // compressed block and the gzip trailer; reading the buffer earlier would give
            // truncated data. Content-Encoding gzip tells the server to decompress.
            using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest))
                gzip.Write(json);
            content = new ByteArrayContent(buffer.ToArray());
            content.Headers.ContentEncoding.Add("gzip");
        }
        else
        {
            content = new ByteArrayContent(json);
        }
        // The content type is set after either branch, so compressed and plain bodies both declare
        // application/json.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        // Without a token, as in register and refresh, no Authorization header is sent.
        if (accessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    /// <summary>
    /// This matches the error body shape; either field may be missing, and the fallbacks in
    /// PostAsync then apply.
    /// </summary>
    private record ErrorReply(string? ErrorCode, string? ErrorMessage);
}
