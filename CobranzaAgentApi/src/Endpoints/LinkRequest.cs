/*
 * Request body that carries a single link code string.
 */
namespace CobranzaAgent.Api.Endpoints;

public record LinkRequest(string LinkCode);
