using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace CobranzaAgent.Api.Endpoints;

/// <summary>
/// Body for the linking endpoint; LinkCode is not checked here.
/// </summary>
public record LinkRequest(string LinkCode);
