/*
 * Serves client queries for one empresa: a paged list of clients with a balance, one client's
 * detail and a short search by name or RFC. Every route sits under a group prefixed with
 * {empresaId}. Each handler calls one IClienteService method and maps the returned model to a
 * response DTO, turning an InvalidOperationException into a 404.
 */
using CobranzaAgent.Api.DTOs.Responses;
using CobranzaAgent.Core.Interfaces;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Endpoints para consultas de clientes
/// </summary>
public static class ClienteEndpoints
{
    /// <summary>
    /// ASP.NET Core route matching ranks the literal /buscar segment above the {claveCliente}
    /// parameter, so a request to /clientes/buscar reaches BuscarClientes rather than GetCliente.
    /// </summary>
    public static void MapClienteEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/empresas/{empresaId}/clientes")
            .WithTags("Clientes")
            .WithOpenApi();

        // GET /api/empresas/{empresaId}/clientes
        group.MapGet("/", GetClientesConSaldo)
            .WithName("GetClientesConSaldo")
            .WithSummary("Lista clientes con saldo pendiente");

        // GET /api/empresas/{empresaId}/clientes/{claveCliente}
        group.MapGet("/{claveCliente}", GetCliente)
            .WithName("GetCliente")
            .WithSummary("Obtiene detalle de un cliente");

        // GET /api/empresas/{empresaId}/clientes/buscar?q=termino
        group.MapGet("/buscar", BuscarClientes)
            .WithName("BuscarClientes")
            .WithSummary("Busca clientes por nombre o RFC");
    }

    /// <summary>
    /// Forwards limite and offset unchanged as nullable values, without the ?? fallbacks the
    /// cartera lists apply, so any null handling is left to ObtenerClientesConSaldoAsync.
    /// </summary>
    private static async Task<IResult> GetClientesConSaldo(
        string empresaId,
        IClienteService clienteService,
        int? limite = 50,
        int? offset = 0,
        string? ordenarPor = null,
        string? direccion = null)
    {
        try
        {
            var resultado = await clienteService.ObtenerClientesConSaldoAsync(
                empresaId, limite, offset, ordenarPor, direccion);

            // Returned as a bare PaginatedResponse, not inside ApiResponse, with Limit and Offset
            // taken from the service result.
            return Results.Ok(new PaginatedResponse<ClienteConSaldoResponse>
            {
                Items = resultado.Items.Select(MapToResponse).ToList(),
                Pagination = new PaginationInfo
                {
                    Total = resultado.Total,
                    Limit = resultado.Limite,
                    Offset = resultado.Offset
                }
            });
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    private static async Task<IResult> GetCliente(
        string empresaId,
        string claveCliente,
        IClienteService clienteService)
    {
        try
        {
            var cliente = await clienteService.ObtenerClienteAsync(empresaId, claveCliente);

            // A missing client gives 404 naming the requested key, distinct from the exception
            // path below, which reports the service's message.
            if (cliente == null)
            {
                return Results.NotFound(ApiResponse<object>.Fail($"Cliente {claveCliente} no encontrado"));
            }

            return Results.Ok(ApiResponse<ClienteDetalleResponse>.Ok(MapToDetalleResponse(cliente)));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    private static async Task<IResult> BuscarClientes(
        string empresaId,
        string q,
        IClienteService clienteService,
        int limite = 20)
    {
        // Checked before the service call, so short terms never reach it: a null, empty or
        // whitespace-only q is rejected, and so is any one-character term. Length counts spaces,
        // so " a" passes while "a" gets 400.
        if (string.IsNullOrWhiteSpace(q) || q.Length < 2)
        {
            return Results.BadRequest(ApiResponse<object>.Fail("El término de búsqueda debe tener al menos 2 caracteres"));
        }

        try
        {
            var clientes = await clienteService.BuscarClientesAsync(empresaId, q, limite);

            // limite, 20 when omitted, is handed to BuscarClientesAsync; results come back inside
            // ApiResponse as a plain list with no pagination info.
            return Results.Ok(ApiResponse<List<ClienteConSaldoResponse>>.Ok(
                clientes.Select(MapToResponse).ToList()));
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ApiResponse<object>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Rounds SaldoTotal and SaldoVencido to two decimals with Math.Round's default
    /// round-half-to-even rule, so 0.125 becomes 0.12; the cartera invoice and summary mappings
    /// send amounts unrounded.
    /// </summary>
    private static ClienteConSaldoResponse MapToResponse(Core.Models.ClienteConSaldo cliente)
    {
        return new ClienteConSaldoResponse
        {
            Clave = cliente.Clave,
            Nombre = cliente.Nombre,
            Rfc = cliente.Rfc,
            Email = cliente.Email,
            SaldoTotal = Math.Round(cliente.SaldoTotal, 2),
            SaldoVencido = Math.Round(cliente.SaldoVencido, 2),
            FacturasPendientes = cliente.FacturasPendientes
        };
    }

    /// <summary>
    /// Kept identical to MapToClienteDetalle in CarteraEndpoints, so both need the same change when
    /// ClienteDetalleResponse gains or loses fields.
    /// </summary>
    private static ClienteDetalleResponse MapToDetalleResponse(Core.Models.Cliente cliente)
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
