/*
 * Persists the agent's sync state (per-empresa states, a token, a link code and an installation
 * id) as one JSON document. The document is encrypted with Windows DPAPI at machine scope and kept
 * in a file under the common application data folder. After the first load, the whole document is
 * cached in memory. Getters read that cache. Each save method takes the semaphore, loads the
 * state, changes one part and rewrites the full file. A file that cannot be decrypted or parsed is
 * overwritten with a fresh state carrying a new installation id.
 */
using Microsoft.Extensions.Logging;
using CobranzaAgent.Core.Cloud.Interfaces;
using CobranzaAgent.Core.Cloud.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CobranzaAgent.Core.Cloud.Services;

public class JsonStateStore : IStateStore
{
    private readonly string _statePath;
    private readonly ILogger<JsonStateStore> _logger;
    /// <summary>
    /// Null until the first LoadStateAsync. After that it holds the current document, and later
    /// reads never touch the disk.
    /// </summary>
    private SyncStateRoot? _state;
    /// <summary>
    /// Allows one writer at a time, so two saves cannot each load, change and write over the
    /// other's change. The getters do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Both serialize and deserialize use these options, so the camelCase property names on disk
    /// must match on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public JsonStateStore(ILogger<JsonStateStore> logger)
    {
        _logger = logger;

        // Usar ProgramData para que sea accesible para servicios
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CobranzaAgent");

        Directory.CreateDirectory(folder);

        _statePath = Path.Combine(folder, "sync-state.dat");

        _logger.LogDebug("StateStore path: {Path}", _statePath);
    }

    public async Task<EmpresaSyncState?> GetEmpresaStateAsync(string empresaId)
    {
        var state = await LoadStateAsync();
        // Returns null for an unknown empresa id instead of creating an entry.
        return state.Empresas.TryGetValue(empresaId, out var empresaState)
            ? empresaState
            : null;
    }

    public async Task SaveEmpresaStateAsync(string empresaId, EmpresaSyncState empresaState)
    {
        await _lock.WaitAsync();
        try
        {
            var state = await LoadStateAsync();
            // Adds or replaces the entry in the cached root's dictionary in place, then writes the
            // whole root.
            state.Empresas[empresaId] = empresaState;
            await SaveStateAsync(state);
            _logger.LogDebug("Estado de empresa {EmpresaId} guardado", empresaId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<TokenState?> GetTokenAsync()
    {
        var state = await LoadStateAsync();
        return state.Token;
    }

    public async Task SaveTokenAsync(TokenState token)
    {
        await _lock.WaitAsync();
        try
        {
            var state = await LoadStateAsync();
            // The with-expression copies the root with only Token replaced, and every other part
            // is carried over unchanged.
            _state = state with { Token = token };
            await SaveStateAsync(_state);
            _logger.LogInformation("Token guardado. Expira: {ExpiresAt}", token.ExpiresAtUtc);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<string> GetInstallationIdAsync()
    {
        var state = await LoadStateAsync();
        return state.InstallationId;
    }

    public async Task<string?> GetLinkCodeAsync()
    {
        var state = await LoadStateAsync();
        return state.LinkCode;
    }

    public async Task SaveLinkCodeAsync(string code)
    {
        await _lock.WaitAsync();
        try
        {
            var state = await LoadStateAsync();
            _state = state with { LinkCode = code };
            await SaveStateAsync(_state);
            _logger.LogInformation("Código de vinculación guardado");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // The file is overwritten rather than deleted. The cleared state gets a new
            // installation id, so the agent looks like a new installation afterwards.
            _state = new SyncStateRoot
            {
                InstallationId = Guid.NewGuid().ToString()
            };
            await SaveStateAsync(_state);
            _logger.LogWarning("Todos los datos de sincronización han sido eliminados");
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<SyncStateRoot> LoadStateAsync()
    {
        // Once cached, the file is never reread, so changes made to it by another process are not
        // seen.
        if (_state != null)
            return _state;

        if (!File.Exists(_statePath))
        {
            _logger.LogInformation("Archivo de estado no existe, creando nuevo");
            _state = new SyncStateRoot
            {
                InstallationId = Guid.NewGuid().ToString()
            };
            // The new state is written at once, so the generated installation id stays the same
            // across restarts.
            await SaveStateAsync(_state);
            return _state;
        }

        try
        {
            var encrypted = await File.ReadAllBytesAsync(_statePath);
            // LocalMachine scope lets any process on this machine decrypt the file. A file copied
            // from another machine fails here with CryptographicException.
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                optionalEntropy: null,
                DataProtectionScope.LocalMachine);

            var json = Encoding.UTF8.GetString(decrypted);
            
            // A file holding the JSON literal null deserializes to null. The resulting
            // InvalidOperationException is caught by the general catch below and replaced with a
            // fresh state.
            _state = JsonSerializer.Deserialize<SyncStateRoot>(json, JsonOptions)
                     ?? throw new InvalidOperationException("Estado inválido");

            _logger.LogDebug("Estado cargado. InstallationId: {Id}", _state.InstallationId);
            return _state;
        }
        catch (CryptographicException ex)
        {
            _logger.LogError(ex, "Error descifrando estado, posible cambio de máquina. Creando nuevo.");
            _state = new SyncStateRoot
            {
                InstallationId = Guid.NewGuid().ToString()
            };
            await SaveStateAsync(_state);
            return _state;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Error parseando JSON de estado, creando nuevo");
            _state = new SyncStateRoot
            {
                InstallationId = Guid.NewGuid().ToString()
            };
            await SaveStateAsync(_state);
            return _state;
        }
        // An I/O or access error leaves the file as it is and reaches the caller; the next read
        // tries the file again.
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Error cargando estado, creando nuevo");
            _state = new SyncStateRoot
            {
                InstallationId = Guid.NewGuid().ToString()
            };
            await SaveStateAsync(_state);
            return _state;
        }
    }

    private async Task SaveStateAsync(SyncStateRoot state)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            optionalEntropy: null,
            DataProtectionScope.LocalMachine);

        // Guardar en archivo temporal primero para atomicidad
        var tempPath = _statePath + ".tmp";
        // If writing stops partway, only the .tmp file is left incomplete. The next save
        // overwrites it, and the existing state file is untouched.
        await File.WriteAllBytesAsync(tempPath, encrypted);
        File.Move(tempPath, _statePath, overwrite: true);

        // The cache is set only after the file has been replaced, so the in-memory copy matches
        // what was last written by this method.
        _state = state;
        _logger.LogDebug("Estado guardado en {Path}", _statePath);
    }
}
