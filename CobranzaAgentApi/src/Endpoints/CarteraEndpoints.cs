/*
 * Exposes read-only GET queries over an empresa's cartera: a summary, overdue invoices, all
 * pending invoices, one client's invoices and an aging breakdown. MapCarteraEndpoints registers
 * every route under a group whose prefix carries {empresaId}. Each handler takes that id and an
 * ICarteraService from dependency injection, calls one service method and copies the returned
 * model into a response DTO. The two invoice lists share CreatePaginatedResponse and
 * MapToFacturaResponse. Every handler turns an InvalidOperationException from the service into a
 * 404 carrying the exception message.
 */
using CobranzaAgent.Api.DTOs.Responses;
using CobranzaAgent.Core.Interfaces;
using CobranzaAgent.Core.Models;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Endpoints para consultas de cartera
/// </summary>
public static class CarteraEndpoints
{
    /// <summary>
    /// Must be called on the application's route builder at startup for any of these routes to
    /// exist. Handlers bind empresaId by name from the group prefix and claveCliente from its own
    /// route segment. Remaining simple parameters such as moneda or limite come from the query
    /// string.
    /// </summary>
    public static void MapCarteraEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/empresas/{empresaId}/cartera")
            .WithTags("Cartera")
            .WithOpenApi();

        // GET /api/empresas/{empresaId}/cartera/resumen
        group.MapGet("/resumen", GetResumen)
            .WithName("GetResumenCartera")
            .WithSummary("Obtiene resumen ejecutivo de cartera");

        // GET /api/empresas/{empresaId}/cartera/vencida
        group.MapGet("/vencida", GetCarteraVencida)
            .WithName("GetCarteraVencida")
            .WithSummary("Lista facturas vencidas");

        // GET /api/empresas/{empresaId}/cartera/pendiente
        group.MapGet("/pendiente", GetFacturasPendientes)
            .WithName("GetFacturasPendientes")
            .WithSummary("Lista todas las facturas pendientes");

        // GET /api/empresas/{empresaId}/cartera/cliente/{claveCliente}
        group.MapGet("/cliente/{claveCliente}", GetCarteraCliente)
            .WithName("GetCarteraCliente")
            .WithSummary("Obtiene cartera detallada de un cliente");

        // GET /api/empresas/{empresaId}/cartera/antiguedad
        group.MapGet("/antiguedad", GetAnalisisAntiguedad)
            .WithName("GetAnalisisAntiguedad")
            .WithSummary("Obtiene análisis de antigüedad de cartera");
    }

    /// <summary>
    /// Passes moneda straight to the service, so omitting it leaves the currency choice to
    /// ObtenerResumenAsync; the summary fields are copied one-to-one with no rounding.
    /// </summary>
    private static async Task<IResult> GetResumen(
        string empresaId,
        ICarteraService carteraService,
        int? moneda = null)
    {
        try
        {
            var resumen = await carteraService.ObtenerResumenAsync(empresaId, moneda);

            return Results.Ok(ApiResponse<CarteraResumenResponse>.Ok(new CarteraResumenResponse
            {
                TotalCartera = resumen.TotalCartera,
                CarteraVencida = resumen.CarteraVencida,
                CarteraPorVencer = resumen.CarteraPorVencer,
                TotalFacturas = resumen.TotalFacturas,
                FacturasVencidas = resumen.FacturasVencidas,
                ClientesConSaldo = resumen.ClientesConSaldo,
                Moneda = resumen.Moneda
            }));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is translated, here to 404 with its message; any
            // other exception from the service is not caught by this handler.
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Lists overdue invoices a page at a time; diasMinimo becomes DiasVencidoMinimo, and
    /// ordenarPor and direccion are forwarded as raw strings for the service to interpret.
    /// </summary>
    private static async Task<IResult> GetCarteraVencida(
        string empresaId,
        ICarteraService carteraService,
        int? moneda = null,
        int? diasMinimo = null,
        int? limite = 50,
        int? offset = 0,
        string? ordenarPor = null,
        string? direccion = null)
    {
        try
        {
            // The ?? fallbacks set Limite to 50 and Offset to 0 whenever the bound values are
            // null, so the filter always carries concrete paging numbers.
            var filtros = new FiltrosCartera
            {
                SoloVencidas = true,
                Moneda = moneda,
                DiasVencidoMinimo = diasMinimo,
                Limite = limite ?? 50,
                Offset = offset ?? 0,
                OrdenarPor = ordenarPor,
                Direccion = direccion
            };

            var resultado = await carteraService.ObtenerCarteraVencidaAsync(empresaId, filtros);

            // Returned as a bare PaginatedResponse, not wrapped in ApiResponse like the summary;
            // Limit and Offset echo resultado.Limite and resultado.Offset as the service reports
            // them, not the request values.
            return Results.Ok(CreatePaginatedResponse(resultado));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Same paging and sorting as the overdue list, but SoloVencidas is left unset, there is no
    /// diasMinimo filter, and an optional claveCliente query value is added to the filter.
    /// </summary>
    private static async Task<IResult> GetFacturasPendientes(
        string empresaId,
        ICarteraService carteraService,
        int? moneda = null,
        string? claveCliente = null,
        int? limite = 50,
        int? offset = 0,
        string? ordenarPor = null,
        string? direccion = null)
    {
        try
        {
            var filtros = new FiltrosCartera
            {
                Moneda = moneda,
                ClaveCliente = claveCliente,
                Limite = limite ?? 50,
                Offset = offset ?? 0,
                OrdenarPor = ordenarPor,
                Direccion = direccion
            };

            var resultado = await carteraService.ObtenerFacturasPendientesAsync(empresaId, filtros);

            return Results.Ok(CreatePaginatedResponse(resultado));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    private static async Task<IResult> GetCarteraCliente(
        string empresaId,
        string claveCliente,
        ICarteraService carteraService,
        int? moneda = null)
    {
        try
        {
            var carteraCliente = await carteraService.ObtenerCarteraClienteAsync(empresaId, claveCliente, moneda);

            // Two different failures both yield 404: a null result reports the requested client
            // key, while an InvalidOperationException reports its own message.
            if (carteraCliente == null)
            {
                return Results.NotFound(ApiResponse<object>.Fail($"Cliente {claveCliente} no encontrado"));
            }

            // Invoices go through the same MapToFacturaResponse as the paginated lists, but here
            // the client's full invoice list is returned without paging.
            return Results.Ok(ApiResponse<CarteraClienteResponse>.Ok(new CarteraClienteResponse
            {
                Cliente = MapToClienteDetalle(carteraCliente.Cliente),
                SaldoTotal = carteraCliente.SaldoTotal,
                SaldoVencido = carteraCliente.SaldoVencido,
                Facturas = carteraCliente.Facturas.Select(MapToFacturaResponse).ToList()
            }));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    private static async Task<IResult> GetAnalisisAntiguedad(
        string empresaId,
        ICarteraService carteraService,
        int? moneda = null)
    {
        try
        {
            var analisis = await carteraService.ObtenerAnalisisAntiguedadAsync(empresaId, moneda);

            // Copies the aging buckets and Total exactly as the service computed them; nothing
            // here sums or checks that the buckets match Total.
            return Results.Ok(ApiResponse<AnalisisAntiguedadResponse>.Ok(new AnalisisAntiguedadResponse
            {
                Corriente = analisis.Corriente,
                Rango1a30 = analisis.Rango1a30,
                Rango31a60 = analisis.Rango31a60,
                Rango61a90 = analisis.Rango61a90,
                RangoMas90 = analisis.RangoMas90,
                Total = analisis.Total,
                Moneda = analisis.Moneda
            }));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Maps each Factura through MapToFacturaResponse and materializes the result with ToList, so
    /// the response holds a concrete list rather than a deferred query.
    /// </summary>
    private static PaginatedResponse<FacturaResponse> CreatePaginatedResponse(ResultadoPaginado<Factura> resultado)
    {
        return new PaginatedResponse<FacturaResponse>
        {
            Items = resultado.Items.Select(MapToFacturaResponse).ToList(),
            Pagination = new PaginationInfo
            {
                Total = resultado.Total,
                Limit = resultado.Limite,
                Offset = resultado.Offset
            }
        };
    }

    private static FacturaResponse MapToFacturaResponse(Factura factura)
    {
        return new FacturaResponse
        {
            ClaveCliente = factura.ClaveCliente,
            NoFactura = factura.NoFactura,
            Cargo = factura.Cargo,
            Pagado = factura.Pagado,
            Saldo = factura.Saldo,
            FechaFactura = factura.FechaFactura,
            FechaVencimiento = factura.FechaVencimiento,
            DiasVencido = factura.DiasVencido,
            EstaVencida = factura.EstaVencida,
            Moneda = factura.Moneda,
            MonedaDescripcion = factura.MonedaDescripcion,
            Referencia = factura.Referencia
        };
    }

    /// <summary>
    /// Mirrors MapToDetalleResponse in ClienteEndpoints field for field, so a change to
    /// ClienteDetalleResponse needs both updated; Status is sent as its ToString text and
    /// ObtenerEmails is materialized into a list.
    /// </summary>
    private static ClienteDetalleResponse MapToClienteDetalle(Cliente cliente)
    {
        return new ClienteDetalleResponse
        {
            Clave = cliente.Clave,
            Nombre = cliente.Nombre,
            Rfc = cliente.Rfc,
            Email = cliente.Email,
            Telefono = cliente.Telefono,
            Celular = cliente.Celular,
            Contacto = cliente.Contacto,
            LimiteCredito = cliente.LimiteCredito,
            DiasCredito = cliente.DiasCredito,
            Status = cliente.Status.ToString(),
            Emails = cliente.ObtenerEmails().ToList()
        };
    }
}
