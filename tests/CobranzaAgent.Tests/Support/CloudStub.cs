/*
 * Runs the cloud app in-process for agent tests: Start builds it from command-line style
 * arguments, Settings points an agent at it, and Store exposes what agents uploaded. Disposal
 * stops the host before releasing it.
 */
using CobranzaCloudStub;
using Microsoft.AspNetCore.Builder;

namespace CobranzaAgent.Tests.Support;

/// <summary>The cloud stand-in (stubs/cloud) on a loopback port of its own.</summary>
public sealed class CloudStub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CloudStub(WebApplication app) => _app = app;

    /// <summary>
    /// Read after StartAsync, so with port 0 it holds the port actually bound.
    /// </summary>
    public string Url => _app.Urls.First();
    public CloudStore Store => _app.Services.GetRequiredService<CloudStore>();

    public static async Task<CloudStub> Start(string codes, int tokenLifetimeSeconds = 3600, string url = "http://127.0.0.1:0")
    {
        var app = CloudStubApp.Build(["--urls", url, "--LinkCodes", codes, "--TokenLifetimeSeconds", tokenLifetimeSeconds.ToString()]);
        await app.StartAsync();
        return new CloudStub(app);
    }

    /// <summary>Settings that point an agent at this stand-in.</summary>
    public Dictionary<string, string?> Settings(params (string Clave, string Valor)[] extra)
    {
        var settings = new Dictionary<string, string?> { ["Cloud:Endpoint"] = Url };
        // Extras are applied last and may replace Cloud:Endpoint.
        foreach (var (clave, valor) in extra) settings[clave] = valor;
        return settings;
    }

    public Upload[] UploadsDe(string empresaId) => Store.Uploads.Where(u => u.EmpresaId == empresaId).ToArray();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
