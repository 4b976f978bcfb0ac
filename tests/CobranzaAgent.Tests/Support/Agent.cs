using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CobranzaAgent.Tests.Support;

/// <summary>
/// The real Program under a test host, with settings laid over appsettings.json.
/// </summary>
public sealed class Agent : WebApplicationFactory<Program>
{
    public const string ApiKey = "clave-de-pruebas-0123456789abcdef";
    public static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CobranzaAgent", "sync-state.dat");

    private readonly Dictionary<string, string?> _settings;

    public Agent(Dictionary<string, string?> settings) => _settings = settings;

    /// <summary>
    /// An agent serving the given companies (id, database path) from the fixture. It starts
    /// unlinked: the cloud state file, which every agent shares, is removed.
    /// </summary>
    public static Agent Con(ErpDatabase erp, params string[] empresas) => Con(erp, new Dictionary<string, string?>(), empresas);

    public static Agent Con(ErpDatabase erp, Dictionary<string, string?> extra, params string[] empresas)
    {
        if (File.Exists(StatePath)) File.Delete(StatePath);
        var settings = new Dictionary<string, string?>
        {
            ["CobranzaAgent:ApiKey"] = ApiKey,
            ["Cloud:Endpoint"] = "http://127.0.0.1:9",
        };
        for (var i = 0; i < empresas.Length; i++)
        {
            settings[$"CobranzaAgent:Empresas:{i}:Id"] = empresas[i];
            settings[$"CobranzaAgent:Empresas:{i}:Nombre"] = "Empresa " + empresas[i];
            settings[$"CobranzaAgent:Empresas:{i}:Conexion:RutaArchivo"] = erp.Ruta(empresas[i]);
        }
        foreach (var (clave, valor) in extra) settings[clave] = valor;
        return new Agent(settings);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (clave, valor) in _settings) builder.UseSetting(clave, valor);
    }

    /// <summary>A client that sends the API key.</summary>
    public HttpClient Cliente()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
        return client;
    }

    public static async Task<T> Esperar<T>(Func<Task<T>> obtener, Func<T, bool> listo, int segundos = 20)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        while (true)
        {
            var valor = await obtener();
            if (listo(valor) || DateTime.UtcNow > limite) return valor;
            await Task.Delay(250);
        }
    }
}
