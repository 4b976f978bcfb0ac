/*
 * Tests agent services called directly, without HTTP: log masking, the pending zeroed-clients
 * store, the credential service and the JSON state store. The credential and state tests use real
 * resources, namely the fixture's Firebird server and the agent's state file path.
 */
using CobranzaAgent.Core.Cloud.Models;
using CobranzaAgent.Core.Cloud.Services;
using CobranzaAgent.Core.Infrastructure;
using CobranzaAgent.Core.Services;
using CobranzaAgent.Tests.Support;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace CobranzaAgent.Tests;

[Collection(AgentCollection.Name)]
public class LibraryTests(ErpDatabase erp)
{
    [Fact]
    public void LogSanitizer_masks_secrets_and_keeps_only_file_names()
    {
        // Masking keeps the label, rewrites its separator as '=' and hides the value after it;
        // paths keep only the file name, and null becomes empty.
        Assert.Equal("Fallo al abrir con pwd=***MASKED***", LogSanitizer.Sanitize("Fallo al abrir con pwd: secreto123"));
        Assert.Equal("X-API-Key=***MASKED***", LogSanitizer.Sanitize("X-API-Key: abcdef"));
        Assert.Equal("User=SYSDBA;Password=***MASKED***;Database=x", LogSanitizer.SanitizeConnectionString("User=SYSDBA;Password=masterkey;Database=x"));
        Assert.Equal("SAE90EMPRE01.FDB", LogSanitizer.SanitizePath("/datos/Empresa01/Datos/SAE90EMPRE01.FDB"));
        Assert.Equal(string.Empty, LogSanitizer.Sanitize(null));
    }

    [Fact]
    public void PendingZeroedClientsStore_keeps_one_entry_per_company_and_customer_across_loads()
    {
        var dir = Directory.CreateTempSubdirectory("zeroed-").FullName;
        // Trace: four adds with one duplicate leave three entries, the remove leaves (01,C1) and
        // (02,C1), and a second store reading the same folder sees exactly those two, so changes
        // reach disk as they happen.
        var store = new PendingZeroedClientsStore(dir, NullLogger<PendingZeroedClientsStore>.Instance);
        ZeroedClientEntry Entrada(string empresa, string clave) =>
            new() { EmpresaId = empresa, Clave = clave, Nombre = "Cliente " + clave, DetectedAtUtc = DateTime.UtcNow };

        store.Add(Entrada("01", "C1"));
        store.Add(Entrada("01", "C1"));
        store.Add(Entrada("01", "C2"));
        store.Add(Entrada("02", "C1"));
        store.Remove("01", "C2");

        var recargado = new PendingZeroedClientsStore(dir, NullLogger<PendingZeroedClientsStore>.Instance);
        Assert.Equal(2, recargado.TotalPendingCount);
        Assert.Equal("C1", Assert.Single(recargado.GetByEmpresa("01")).Clave);
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task DpapiCredentialService_round_trips_secrets_and_reports_failed_logins_as_false()
    {
        var service = new DpapiCredentialService();

        var cifrado = service.Cifrar("masterkey");
        Assert.NotEqual("masterkey", cifrado);
        // Encryption must change the text and decrypt back to it.
        Assert.Equal("masterkey", service.Descifrar(cifrado));
        Assert.Equal(string.Empty, service.Descifrar(service.Cifrar("")));

        // The embedded engine opens only a file that the server does not hold: release the fixture's connections first.
        var ruta = erp.CrearEmpresa("07");
        FbConnection.ClearAllPools();
        // The freshly created company opens with the default credentials; a missing file, and SQL
        // or Windows logins to loopback port 9, return false instead of throwing.
        Assert.True(await service.ProbarCredencialesFirebirdDefaultAsync(ruta));
        Assert.False(await service.ProbarCredencialesFirebirdDefaultAsync(Path.Combine(erp.Directorio, "no-existe.fdb")));
        Assert.False(await service.ProbarCredencialesSqlAsync("127.0.0.1,9", "Aspel", "sa", "x"));
        Assert.False(await service.ProbarWindowsAuthAsync("127.0.0.1,9", "Aspel"));
    }

    [Fact]
    public async Task JsonStateStore_starts_anew_when_the_state_file_cannot_be_decrypted_but_keeps_a_locked_one()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Agent.StatePath)!);
        // The state file is replaced by 64 zero bytes, which the store must treat as unreadable
        // state.
        await File.WriteAllBytesAsync(Agent.StatePath, new byte[64]);

        var store = new JsonStateStore(NullLogger<JsonStateStore>.Instance);

        // From that file the store starts anew: no token, a fresh installation id that parses as a
        // GUID, and no link code seen by a second instance.
        Assert.Null(await store.GetTokenAsync());
        Assert.True(Guid.TryParse(await store.GetInstallationIdAsync(), out _));
        Assert.Null(await new JsonStateStore(NullLogger<JsonStateStore>.Instance).GetLinkCodeAsync());

        // A file that another process holds open is an error to the caller, and stays as it was.
        var guardado = await File.ReadAllBytesAsync(Agent.StatePath);
        // FileShare.None makes every other open fail; the store must then throw IOException and
        // leave the bytes untouched instead of starting over.
        using (File.Open(Agent.StatePath, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => new JsonStateStore(NullLogger<JsonStateStore>.Instance).GetTokenAsync());
        Assert.Equal(guardado, await File.ReadAllBytesAsync(Agent.StatePath));
    }
}
