// Stand-in for the cloud API that the agent links to and uploads receivables to. It serves only
// the routes the agent calls and does their work in memory: one-use link codes given at start
// (--LinkCodes ABC123,XYZ789), access and refresh tokens, Bearer checks, and the uploads kept per
// company. Start: dotnet run --project stubs/cloud -- --urls http://127.0.0.1:5080 --LinkCodes ABC123
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace CobranzaCloudStub;

public static class CloudStubApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddRequestDecompression();
        builder.Services.AddSingleton(new CloudStore(
            (builder.Configuration["LinkCodes"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            builder.Configuration.GetValue("TokenLifetimeSeconds", 3600)));

        var app = builder.Build();
        app.UseRequestDecompression();

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/api/connectors/register", (JsonElement body, CloudStore store) =>
        {
            var code = body.TryGetProperty("linkCode", out var c) ? c.GetString() ?? "" : "";
            return store.Register(code) is { } tokens
                ? Results.Ok(tokens)
                : Results.BadRequest(new { errorCode = "INVALID_LINK_CODE", errorMessage = $"El código {code} no existe o ya fue usado" });
        });

        app.MapPost("/api/connectors/refresh", (JsonElement body, CloudStore store) =>
        {
            var refresh = body.TryGetProperty("refreshToken", out var r) ? r.GetString() ?? "" : "";
            return store.Refresh(refresh) is { } tokens
                ? Results.Ok(tokens)
                : Results.Json(new { errorCode = "INVALID_REFRESH_TOKEN", errorMessage = "Refresh token inválido" }, statusCode: 401);
        });

        app.MapPost("/api/connectors/heartbeat", (HttpContext http, CloudStore store) =>
        {
            if (store.Authenticate(http) is null) return Unauthorized();
            Interlocked.Increment(ref store.Heartbeats);
            return Results.Ok(new { success = true });
        });

        app.MapPost("/api/connectors/unlink", (HttpContext http, CloudStore store) =>
        {
            if (store.Authenticate(http) is not { } token) return Unauthorized();
            store.Revoke(token);
            return Results.Ok(new { success = true });
        });

        app.MapPost("/api/sync/cartera", (HttpContext http, JsonElement body, CloudStore store, ILogger<CloudStore> logger) =>
        {
            if (store.Authenticate(http) is null) return Unauthorized();
            var upload = store.Keep(body);
            logger.LogInformation("Upload {SyncId}: empresa {EmpresaId}, {Clientes} clientes, {Facturas} facturas, total {Total}",
                upload.SyncId, upload.EmpresaId, upload.Clientes, upload.Facturas, upload.TotalCartera);
            return Results.Ok(new { success = true, syncId = upload.SyncId, recordsProcessed = upload.Clientes + upload.Facturas });
        });

        return app;
    }

    private static IResult Unauthorized() =>
        Results.Json(new { errorCode = "UNAUTHORIZED", errorMessage = "Token inválido o ausente" }, statusCode: 401);
}

/// <summary>One upload as received: its company, counts and total.</summary>
public record Upload(string SyncId, string EmpresaId, string SyncType, int Clientes, int Facturas, decimal TotalCartera);

/// <summary>Link codes, tokens and uploads, all in memory.</summary>
public class CloudStore
{
    private readonly ConcurrentDictionary<string, bool> _linkCodes;
    private readonly int _tokenLifetimeSeconds;
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();   // access -> connector
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();  // refresh -> connector

    public ConcurrentQueue<Upload> Uploads { get; } = new();
    public int Refreshes;
    public int Heartbeats;

    public CloudStore(IEnumerable<string> linkCodes, int tokenLifetimeSeconds)
    {
        _linkCodes = new(linkCodes.Select(c => KeyValuePair.Create(c.ToUpperInvariant(), true)));
        _tokenLifetimeSeconds = tokenLifetimeSeconds;
    }

    public object? Register(string linkCode) =>
        _linkCodes.TryRemove(linkCode.ToUpperInvariant(), out _) ? Issue(Guid.NewGuid().ToString()) : null;

    public object? Refresh(string refreshToken)
    {
        if (!_refreshTokens.TryRemove(refreshToken, out var connectorId)) return null;
        foreach (var old in _accessTokens.Where(t => t.Value == connectorId).Select(t => t.Key).ToList())
            _accessTokens.TryRemove(old, out _);
        Interlocked.Increment(ref Refreshes);
        return Issue(connectorId);
    }

    public string? Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        return _accessTokens.ContainsKey(token) ? token : null;
    }

    public void Revoke(string accessToken)
    {
        if (!_accessTokens.TryRemove(accessToken, out var connectorId)) return;
        foreach (var refresh in _refreshTokens.Where(t => t.Value == connectorId).Select(t => t.Key).ToList())
            _refreshTokens.TryRemove(refresh, out _);
    }

    public Upload Keep(JsonElement body)
    {
        var clientes = body.TryGetProperty("clientes", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().ToList() : [];
        var upload = new Upload(
            Guid.NewGuid().ToString("N"),
            body.TryGetProperty("empresaId", out var e) ? e.GetString() ?? "" : "",
            body.TryGetProperty("syncType", out var t) ? t.GetString() ?? "" : "",
            clientes.Count,
            clientes.Sum(x => x.TryGetProperty("facturas", out var f) && f.ValueKind == JsonValueKind.Array ? f.GetArrayLength() : 0),
            body.TryGetProperty("resumen", out var r) && r.TryGetProperty("totalCartera", out var total) ? total.GetDecimal() : 0m);
        Uploads.Enqueue(upload);
        return upload;
    }

    private object Issue(string connectorId)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _accessTokens[access] = connectorId;
        _refreshTokens[refresh] = connectorId;
        return new { connectorId, accessToken = access, refreshToken = refresh, expiresIn = _tokenLifetimeSeconds };
    }
}
