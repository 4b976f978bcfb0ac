namespace CobranzaAgent.Core.Interfaces;

/// <summary>Estadísticas del caché: entradas, expiradas, aciertos y fallos.</summary>
public record CacheStats(int TotalEntries, int ExpiredEntries, long Hits, long Misses);
