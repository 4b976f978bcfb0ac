/*
 * Models the sync state for an installation: an optional token, an optional link code and the last
 * sync result for each empresa.
 */
namespace CobranzaAgent.Core.Cloud.Models;

public record SyncStateRoot
{
    public required string InstallationId { get; init; }
    public TokenState? Token { get; init; }
    public string? LinkCode { get; init; }
    /// <summary>
    /// Starts empty when the initializer leaves it out, so it is never null then.
    /// </summary>
    public Dictionary<string, EmpresaSyncState> Empresas { get; init; } = new();
}

public record EmpresaSyncState
{
    public required string EmpresaId { get; init; }
    public DateTime LastSyncUtc { get; init; }
    public string? LastChecksum { get; init; }
    public int RecordsSynced { get; init; }
    public bool LastSyncSuccess { get; init; }
    public string? LastError { get; init; }
}

public record TokenState
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTime ExpiresAtUtc { get; init; }
    public required string ConnectorId { get; init; }
    
    public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc;
    /// <summary>
    /// Turns true 30 minutes before expiry. For an expiry at 11:00, it is true from 10:30, while
    /// IsExpired is true only from 11:00.
    /// </summary>
    public bool NeedsRefresh => DateTime.UtcNow >= ExpiresAtUtc.AddMinutes(-30);
}
