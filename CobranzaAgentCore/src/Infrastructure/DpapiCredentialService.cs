/*
 * Keeps credential strings encrypted with Windows DPAPI under the current user account, and checks
 * whether database logins succeed. Cifrar turns text into UTF-8 bytes, protects them and
 * Base64-encodes the result. Descifrar reverses those steps, so it can only read back values made
 * by Cifrar under the same Windows user. Each probe method opens one connection, returns true if
 * it opens and false on any exception, and then disposes it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using CobranzaAgent.Core.Interfaces;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;

namespace CobranzaAgent.Core.Infrastructure;

[SupportedOSPlatform("windows")]
public class DpapiCredentialService : ICredentialService
{
    public string Cifrar(string valorPlano)
    {
        // Null or empty input becomes an empty string instead of an encrypted blob, and Descifrar
        // maps it back the same way.
        if (string.IsNullOrEmpty(valorPlano))
            return string.Empty;

        var bytes = Encoding.UTF8.GetBytes(valorPlano);
        var encryptedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedBytes);
    }

    public string Descifrar(string valorCifrado)
    {
        if (string.IsNullOrEmpty(valorCifrado))
            return string.Empty;

        // Non-Base64 input throws FormatException, and data protected under another user makes
        // Unprotect throw; neither is caught here.
        var encryptedBytes = Convert.FromBase64String(valorCifrado);
        var bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public async Task<bool> ProbarCredencialesFirebirdDefaultAsync(string rutaArchivo)
    {
        // ServerType=1 selects the embedded Firebird client, so rutaArchivo is opened as a local
        // file with the fixed default login.
        var connString = $"Database={rutaArchivo};User=SYSDBA;Password=masterkey;Charset=UTF8;ServerType=1";
        try
        {
            await using var connection = new FbConnection(connString);
            await connection.OpenAsync();
            return true;
        }
        catch
        {
            // A missing file, a rejected login or any other failure all give false, and the cause
            // is discarded.
            return false;
        }
    }

    public async Task<bool> ProbarWindowsAuthAsync(string servidor, string baseDatos)
    {
        try
        {
            // The five-second connect timeout keeps the probe short when the server does not
            // answer.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = servidor,
                InitialCatalog = baseDatos,
                IntegratedSecurity = true,
                ConnectTimeout = 5
            };
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ProbarCredencialesSqlAsync(string servidor, string baseDatos, string usuario, string password)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = servidor,
                InitialCatalog = baseDatos,
                UserID = usuario,
                Password = password,
                ConnectTimeout = 5
            };
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    public Task GuardarCredencialesAsync(string empresaId, string usuario, string password)
    {
        Cifrar(password);
        return Task.CompletedTask;
    }
}
