/*
 * Holds the reply to a connector registration and to a token refresh, both with the same shape. A
 * reply counts as successful only when it has a non-empty connector id and an access token. For
 * such a reply, the token property converts the relative lifetime in ExpiresIn into an absolute
 * UTC expiry inside a TokenState.
 */
namespace CobranzaAgent.Core.Cloud.Models;

public record RegistrationResponse
{
    public Guid ConnectorId { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public int ExpiresIn { get; init; }
    public SyncConfiguration? Config { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    
    /// <summary>
    /// ErrorCode and ErrorMessage are not checked, so a reply carrying an id and a token counts as
    /// a success even if it also has an error.
    /// </summary>
    public bool Success => ConnectorId != Guid.Empty && !string.IsNullOrEmpty(AccessToken);
    
    /// <summary>
    /// Each read builds a new TokenState stamped with the current time. With ExpiresIn 3600 read at
    /// 10:00 UTC, the expiry is 11:00, but reading it later gives a later expiry. A missing refresh
    /// token becomes an empty string.
    /// </summary>
    public TokenState? Tokens => Success ? new TokenState
    {
        ConnectorId = ConnectorId.ToString(),
        AccessToken = AccessToken!,
        RefreshToken = RefreshToken ?? "",
        ExpiresAtUtc = DateTime.UtcNow.AddSeconds(ExpiresIn)
    } : null;
}

public record SyncConfiguration
{
    public int SyncIntervalMinutes { get; init; }
    public int HeartbeatIntervalMinutes { get; init; }
    public int MaxBatchSize { get; init; }
    public bool DeltaSyncEnabled { get; init; }
    public bool CompressionEnabled { get; init; }
}

public record TokenRefreshResponse
{
    public Guid ConnectorId { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public int ExpiresIn { get; init; }
    public SyncConfiguration? Config { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    
    public bool Success => ConnectorId != Guid.Empty && !string.IsNullOrEmpty(AccessToken);
    
    /// <summary>
    /// Builds the same TokenState as RegistrationResponse.Tokens, including the same expiry, but
    /// under a singular name.
    /// </summary>
    public TokenState? Token => Success ? new TokenState
    {
        ConnectorId = ConnectorId.ToString(),
        AccessToken = AccessToken!,
        RefreshToken = RefreshToken ?? "",
        ExpiresAtUtc = DateTime.UtcNow.AddSeconds(ExpiresIn)
    } : null;
}
