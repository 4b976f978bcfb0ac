/*
 * Keeps a queue of clients whose balance reached zero and who still await a server acknowledgment,
 * held in memory and mirrored to a JSON file in the data directory. The constructor loads the file
 * once. Add and Remove change the list and rewrite the whole file only when the list actually
 * changed. Every access to the list runs under one lock.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CobranzaAgent.Core.Cloud.Models;

/// <summary>Almacén persistente de clientes que pasaron a saldo 0 pendientes de ACK del servidor.</summary>
public class PendingZeroedClientsStore
{
    private readonly string _filePath;
    private readonly ILogger<PendingZeroedClientsStore> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Reads and writes share these options, so the camelCase property names written by Save are
    /// the names Load expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private List<ZeroedClientEntry> _entries = new();

    /// <summary>Inicializa el store en el directorio de datos proporcionado.</summary>
    public PendingZeroedClientsStore(string dataDirectory, ILogger<PendingZeroedClientsStore> logger)
    {
        _filePath = Path.Combine(dataDirectory, "pending-zeroed-clients.json");
        _logger = logger;
        Load();
        _logger.LogDebug("PendingZeroedClientsStore inicializado. Path={Path}, Entradas={Count}", _filePath, _entries.Count);
    }

    /// <summary>Agrega a un cliente a la cola de pendientes si no está ya presente para la misma empresa.</summary>
    public void Add(ZeroedClientEntry entry)
    {
        lock (_lock)
        {
            // An entry is identified by the (EmpresaId, Clave) pair, compared case-sensitively; a
            // repeated Add for the same pair is ignored, so the first DetectedAtUtc is kept.
            if (!_entries.Any(e => e.EmpresaId == entry.EmpresaId && e.Clave == entry.Clave))
            {
                _entries.Add(entry);
                Save();
                _logger.LogInformation(
                    "[ACK-QUEUE] Cliente {Clave} ({Nombre}) empresa {EmpresaId} agregado a cola zeroed. Total en cola: {Count}",
                    entry.Clave, entry.Nombre, entry.EmpresaId, _entries.Count);
            }
        }
    }

    /// <summary>Elimina a un cliente de la cola al recibir su ACK del servidor.</summary>
    public void Remove(string empresaId, string clave)
    {
        lock (_lock)
        {
            int before = _entries.Count;
            // RemoveAll drops every matching entry; comparing counts skips the file rewrite when
            // nothing matched, such as an ACK for a client not in the queue.
            _entries.RemoveAll(e => e.EmpresaId == empresaId && e.Clave == clave);
            if (_entries.Count < before)
            {
                Save();
                _logger.LogInformation(
                    "[ACK-QUEUE] Cliente {Clave} empresa {EmpresaId} removido de cola zeroed (ACK recibido). Total restante: {Count}",
                    clave, empresaId, _entries.Count);
            }
        }
    }

    /// <summary>Retorna todas las entradas pendientes para una empresa dada.</summary>
    public IReadOnlyList<ZeroedClientEntry> GetByEmpresa(string empresaId)
    {
        // The copy is made under the lock, so callers can iterate it while Add and Remove keep
        // changing the list.
        lock (_lock) return _entries.Where(e => e.EmpresaId == empresaId).ToList().AsReadOnly();
    }

    /// <summary>Cantidad total de entradas pendientes en todas las empresas.</summary>
    public int TotalPendingCount { get { lock (_lock) return _entries.Count; } }

    private void Load()
    {
        lock (_lock)
        {
            // No file, as on a first run, means an empty queue.
            if (!File.Exists(_filePath)) { _entries = new(); return; }
            try
            {
                string json = File.ReadAllText(_filePath);
                // A file containing JSON null deserializes to null, which becomes an empty list.
                _entries = JsonSerializer.Deserialize<List<ZeroedClientEntry>>(json, JsonOptions) ?? new();
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Error parseando cola zeroed desde {Path}. Iniciando cola vacia.", _filePath);
                _entries = new();
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Error leyendo cola zeroed desde {Path}. Iniciando cola vacia.", _filePath);
                _entries = new();
            }
        }
    }

    /// <summary>
    /// Only called while Add or Remove holds the lock; it takes no lock itself.
    /// </summary>
    private void Save()
    {
        try
        {
            string json = JsonSerializer.Serialize(_entries, JsonOptions);
            string tmp = _filePath + ".tmp";
            // Writing to a temp file and then moving it over the target keeps the previous file
            // intact if the write fails partway.
            File.WriteAllText(tmp, json);
            File.Move(tmp, _filePath, overwrite: true);
        }
        catch (IOException ex)
        {
            // The next successful Save writes the whole list, so this lost change is persisted
            // then too.
            _logger.LogError(ex, "Error guardando cola zeroed en {Path}. Los datos en memoria estan correctos pero no persisten.", _filePath);
        }
    }
}
