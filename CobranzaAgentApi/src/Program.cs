/*
 * Builds and runs the agent's local HTTP API. It binds the configuration sections and registers
 * the database, cache, cloud and sync services. It logs security warnings, puts an API-key check
 * in front of every endpoint not marked anonymous, maps the endpoint groups and ties the sync
 * engine to the host's lifetime. Order matters here: the port and log level are read from raw
 * configuration before Build, and the key is resolved before requests arrive. The key middleware
 * sits after UseRouting so that the matched endpoint and its metadata are known when it runs.
 */
using CobranzaAgent.Api.Endpoints;
using CobranzaAgent.Core.Cloud.Configuration;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Cloud.Services;
using CobranzaAgent.Core.Configuration;
using CobranzaAgent.Core.Infrastructure;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Services;
using CobranzaAgent.Service;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);

// AgentConfig and CacheConfig are served both directly and through IOptions, as one instance:
// EmpresaDiscoveryService adds detected companies to it.
builder.Services.Configure<AgentConfig>(builder.Configuration.GetSection(AgentConfig.SectionName));
builder.Services.Configure<CacheConfig>(builder.Configuration.GetSection(CacheConfig.SectionName));
builder.Services.Configure<CloudConfig>(builder.Configuration.GetSection(CloudConfig.SectionName));
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<AgentConfig>>().Value);
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<CacheConfig>>().Value);

// This is read straight from configuration because the URL and log level must be set before the
// container exists; a missing section falls back to AgentConfig's defaults.
var arranque = builder.Configuration.GetSection(AgentConfig.SectionName).Get<AgentConfig>() ?? new AgentConfig();
// Only localhost is bound, so the API answers only on the loopback interface of this machine.
builder.WebHost.UseUrls($"http://localhost:{arranque.Puerto}");
// If NivelLog does not parse as a LogLevel, the host's default minimum level is left unchanged.
if (Enum.TryParse<LogLevel>(arranque.NivelLog, ignoreCase: true, out var nivelLog))
{
    builder.Logging.SetMinimumLevel(nivelLog);
}

builder.Services.AddSingleton<ICredentialService, DpapiCredentialService>();
builder.Services.AddSingleton<IDbConnectionFactory, DbConnectionFactory>();
// The cache is built by hand because its constructor takes the default TTL from CacheConfig as a
// plain value, which the container could not supply.
builder.Services.AddSingleton<ICarteraCache>(sp => new InMemoryCarteraCache(
    sp.GetRequiredService<ILogger<InMemoryCarteraCache>>(), sp.GetRequiredService<CacheConfig>().DefaultTtl));
builder.Services.AddSingleton<ICacheManager, CarteraCacheManager>();
builder.Services.AddScoped<CarteraService>();
builder.Services.AddScoped<ClienteService>();
// ICarteraService resolves to the caching decorator. ActivatorUtilities takes the scoped
// CarteraService as the explicit inner argument and fills the decorator's other constructor
// parameters from the container. ClienteService is wrapped the same way below.
builder.Services.AddScoped<ICarteraService>(sp =>
    ActivatorUtilities.CreateInstance<CachedCarteraService>(sp, sp.GetRequiredService<CarteraService>()));
builder.Services.AddScoped<IClienteService>(sp =>
    ActivatorUtilities.CreateInstance<CachedClienteService>(sp, sp.GetRequiredService<ClienteService>()));
builder.Services.AddSingleton<IEmpresaDiscoveryService, EmpresaDiscoveryService>();
builder.Services.AddSingleton<IChangeDetector, SnapshotChangeDetector>();
builder.Services.AddSingleton<IStateStore, JsonStateStore>();
builder.Services.AddSingleton<ICloudClient, CloudClient>();
builder.Services.AddSingleton<ISyncEngine, SyncEngine>();
builder.Services.AddSingleton<ApiKeyService>();
builder.Services.AddSingleton<SecurityValidator>();
builder.Services.AddHostedService<CacheBackgroundService>();

builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();

var agentConfig = app.Services.GetRequiredService<AgentConfig>();
// Warnings are only logged; start-up continues whatever the validator reports.
foreach (var advertencia in app.Services.GetRequiredService<SecurityValidator>().ValidarConfiguracion(agentConfig).Advertencias)
{
    app.Logger.LogWarning("Seguridad: {Advertencia}", advertencia);
}

// Resolving the key at start logs a generated one, so it can be copied into the configuration.
var apiKeyService = app.Services.GetRequiredService<ApiKeyService>();
apiKeyService.ObtenerOGenerarApiKey();

if (agentConfig.HabilitarSwagger)
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseRouting();

// Every endpoint not marked AllowAnonymous needs the X-API-Key header.
app.Use(async (context, next) =>
{
    var endpoint = context.GetEndpoint();
    // A request that matches no endpoint has a null endpoint and passes without a key, so it
    // reaches the usual 404. An absent header reaches ValidarApiKey as empty StringValues.
    if (endpoint != null && endpoint.Metadata.GetMetadata<IAllowAnonymous>() == null
        && !apiKeyService.ValidarApiKey(context.Request.Headers["X-API-Key"]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { success = false, error = "API Key inválida o ausente" });
        // Returning without calling next stops the pipeline, so the endpoint never runs.
        return;
    }
    await next();
});

app.MapHealthEndpoints();
app.MapEmpresaEndpoints();
app.MapClienteEndpoints();
app.MapCarteraEndpoints();
app.MapSetupEndpoints();

// SyncEngine runs beside the host: started once the host is up, stopped when it stops.
var syncEngine = app.Services.GetRequiredService<ISyncEngine>();
// The task from StartAsync is discarded, so its exceptions are not observed here. The stopping
// token lets the engine see shutdown.
app.Lifetime.ApplicationStarted.Register(() => _ = syncEngine.StartAsync(app.Lifetime.ApplicationStopping));
// StopAsync is not awaited; the host goes on shutting down without waiting for it.
app.Lifetime.ApplicationStopping.Register(() => syncEngine.StopAsync());

// Run blocks until the host shuts down, which is what fires the stopping callback above.
app.Run();

public partial class Program;
