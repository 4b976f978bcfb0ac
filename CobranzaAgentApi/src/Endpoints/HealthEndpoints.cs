/*
 * Registers anonymous health routes. Liveness returns a fixed payload, and the root path redirects
 * to Swagger. Readiness counts active companies in the bound AgentConfig and reads a static cache
 * flag by reflection from another loaded assembly. It answers 200 only when both conditions hold,
 * otherwise 503 with the same body.
 */
using CobranzaAgent.Core.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Endpoints para health checks
/// </summary>
public static class HealthEndpoints
{
    public static void MapHealthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/health", GetHealth)
            .WithName("HealthCheck")
            .WithTags("Health")
            .WithSummary("Verifica el estado del servicio")
            .WithOpenApi()
            .AllowAnonymous();

        app.MapGet("/api/health/ready", GetReadiness)
            .WithName("ReadinessCheck")
            .WithTags("Health")
            .WithSummary("Verifica si el servicio está listo")
            .WithOpenApi()
            .AllowAnonymous();

        app.MapGet("/", GetRoot)
            .WithName("Root")
            .ExcludeFromDescription()
            .AllowAnonymous();
    }

    private static IResult GetHealth()
    {
        // Performs no dependency checks. Only the timestamp changes between calls, and the version
        // string is hard-coded.
        return Results.Ok(new
        {
            status = "healthy",
            timestamp = DateTime.UtcNow,
            version = "2.1.1",
            service = "CashControlConnector"
        });
    }

    private static IResult GetReadiness(IOptions<AgentConfig> config)
    {
        var agentConfig = config.Value;
        // Only entries with Activa set count. An empty or all-inactive list makes the agent not
        // ready.
        var empresasActivas = agentConfig.Empresas.Count(e => e.Activa);
        var cacheReady = false;

        // Intentar acceder a la propiedad del CacheBackgroundService
        try
        {
            // Buscar el assembly del servicio y la clase CacheBackgroundService
            var serviceAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "CobranzaAgent.Service");
            
            // If the service assembly is not loaded in this process, cacheReady stays false and
            // readiness fails.
            if (serviceAssembly != null)
            {
                // The type and property are found by name strings, so renaming either one silently
                // yields false instead of a build error.
                var cacheServiceType = serviceAssembly.GetType("CobranzaAgent.Service.CacheBackgroundService");
                if (cacheServiceType != null)
                {
                    var isCacheReadyProperty = cacheServiceType.GetProperty("IsCacheReady", 
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (isCacheReadyProperty != null)
                    {
                        // The property is static, so it is read with a null target. A null value
                        // counts as false, and a non-bool value throws into the catch below.
                        cacheReady = (bool)(isCacheReadyProperty.GetValue(null) ?? false);
                    }
                }
            }
        }
        catch
        {
            // Si hay error al acceder a la propiedad, asumir false
            cacheReady = false;
        }

        // El agente está listo solo si:
        // 1. Hay empresas configuradas
        // 2. El caché está poblado con al menos un registro exitoso
        var isReady = empresasActivas > 0 && cacheReady;

        var response = new
        {
            status = isReady ? "ready" : "not_ready",
            timestamp = DateTime.UtcNow,
            empresas_configuradas = empresasActivas,
            api_key_configurada = !string.IsNullOrEmpty(agentConfig.ApiKey),
            cache_ready = cacheReady
        };

        if (!isReady)
        {
            // Status 503 carries the same diagnostic body, so probes can see which condition
            // failed.
            return Results.Json(response, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        return Results.Ok(response);
    }

    private static IResult GetRoot()
    {
        // Sends browsers hitting the bare root to the Swagger UI. The route is excluded from the
        // OpenAPI description.
        return Results.Redirect("/swagger");
    }
}
