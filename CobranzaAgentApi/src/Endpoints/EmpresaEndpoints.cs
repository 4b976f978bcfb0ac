/*
 * Exposes company administration under /api/empresas, where every handler gets
 * IEmpresaDiscoveryService from dependency injection, awaits it, and returns the result wrapped in
 * ApiResponse. Stored companies are shaped through MapToResponse, which turns enum values into
 * their names. Detected companies use an inline anonymous shape instead. Validation makes a second
 * service call only after the first one succeeds.
 */
using CobranzaAgent.Api.DTOs.Responses;
using CobranzaAgent.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Endpoints para administración de empresas
/// </summary>
public static class EmpresaEndpoints
{
    /// <summary>
    /// Extension method that registers the group routes, meant to be called on the application's
    /// route builder at startup.
    /// </summary>
    public static void MapEmpresaEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/empresas")
            .WithTags("Empresas")
            .WithOpenApi();

        group.MapGet("/", GetEmpresas)
            .WithName("GetEmpresas")
            .WithSummary("Lista todas las empresas configuradas");

        group.MapGet("/{empresaId}", GetEmpresa)
            .WithName("GetEmpresa")
            .WithSummary("Obtiene detalle de una empresa");

        group.MapPost("/{empresaId}/validar", ValidarConexion)
            .WithName("ValidarConexion")
            .WithSummary("Valida la conexión a una empresa");

        // ASP.NET Core routing prefers the literal segment, so /detectar reaches this handler
        // rather than GetEmpresa with empresaId "detectar", whatever the registration order.
        group.MapGet("/detectar", DetectarEmpresas)
            .WithName("DetectarEmpresas")
            .WithSummary("Detecta empresas ASPEL instaladas");
    }

    private static async Task<IResult> GetEmpresas(IEmpresaDiscoveryService empresaService)
    {
        var empresas = await empresaService.ObtenerEmpresasAsync();
        // Each company is converted through MapToResponse. An empty list yields an empty array,
        // still with 200.
        var response = empresas.Select(MapToResponse).ToList();

        return Results.Ok(ApiResponse<List<EmpresaResponse>>.Ok(response));
    }

    private static async Task<IResult> GetEmpresa(
        string empresaId,
        IEmpresaDiscoveryService empresaService)
    {
        var empresa = await empresaService.ObtenerEmpresaAsync(empresaId);
        if (empresa is null)
        {
            // A missing company is the only non-200 result in this group. The requested id is
            // echoed back in the failure message.
            return Results.NotFound(ApiResponse<object>.Fail($"Empresa {empresaId} no encontrada"));
        }

        return Results.Ok(ApiResponse<EmpresaResponse>.Ok(MapToResponse(empresa)));
    }

    private static async Task<IResult> ValidarConexion(
        string empresaId,
        IEmpresaDiscoveryService empresaService)
    {
        var resultado = await empresaService.ValidarConexionAsync(empresaId);
        
        string? rfc = null;
        // The RFC is only queried after a successful connection. On failure Rfc stays null in the
        // response.
        if (resultado.Exitoso)
        {
            rfc = await empresaService.ObtenerRfcEmpresaAsync(empresaId);
        }

        var response = new ValidacionConexionResponse
        {
            EmpresaId = empresaId,
            Exitoso = resultado.Exitoso,
            Estado = resultado.Estado.ToString(),
            Mensaje = resultado.Mensaje,
            Rfc = rfc
        };

        // Returns 200 even when the connection failed, so callers must read Exitoso and Estado
        // rather than the HTTP status.
        return Results.Ok(ApiResponse<ValidacionConexionResponse>.Ok(response));
    }

    private static async Task<IResult> DetectarEmpresas(IEmpresaDiscoveryService empresaService)
    {
        var detectadas = await empresaService.DetectarEmpresasAsync();
        
        // Detected entries are projected to an anonymous object, with Motor and Estado as enum
        // names, because they are not mapped to EmpresaResponse.
        var response = detectadas.Select(e => new
        {
            e.Id,
            Motor = e.Motor.ToString(),
            e.RutaArchivo,
            e.Servidor,
            e.BaseDatos,
            Estado = e.Estado.ToString()
        }).ToList();

        // The message carries the detection count. For example, three results give "Detectadas 3
        // empresas".
        return Results.Ok(ApiResponse<object>.Ok(response, $"Detectadas {detectadas.Count} empresas"));
    }

    /// <summary>
    /// Shared by the list and detail handlers so both return the same EmpresaResponse shape, with
    /// enums rendered through ToString.
    /// </summary>
    private static EmpresaResponse MapToResponse(Core.Models.Empresa empresa)
    {
        return new EmpresaResponse
        {
            Id = empresa.Id,
            Rfc = empresa.Rfc,
            Motor = empresa.Motor.ToString(),
            Activa = empresa.Activa,
            EstadoConexion = empresa.EstadoConexion.ToString(),
            RutaBaseDatos = empresa.RutaBaseDatos,
            MensajeError = empresa.MensajeError
        };
    }
}
