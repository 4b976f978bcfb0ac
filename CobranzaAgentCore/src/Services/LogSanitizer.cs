using System.Text.RegularExpressions;

namespace CobranzaAgent.Core.Services;

/// <summary>
/// Provides methods to sanitize sensitive information from logs.
/// </summary>
public static class LogSanitizer
{
    /// <summary>
    /// Replacement value used to mask sensitive information.
    /// </summary>
    private const string MaskedValue = "***MASKED***";

    /// <summary>
    /// Regular expression to detect passwords in text.
    /// Matches patterns like: "password=secret", "password:secret", "pwd=secret", etc.
    /// </summary>
    private static readonly Regex PasswordRegex = new(
        @"(password|pwd|pass|contraseña|clave)\s*[=:]\s*['""]?([^'"";\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regular expression to detect passwords in connection strings.
    /// Matches patterns like: "Password=secret;", "Pwd=secret", "PASSWORD=secret", etc.
    /// </summary>
    private static readonly Regex ConnectionStringPasswordRegex = new(
        @"(Password|Pwd)\s*=\s*([^;]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Regular expression to detect API keys in text.
    /// </summary>
    private static readonly Regex ApiKeyRegex = new(
        @"(api[-_]?key|x-api-key|apikey)\s*[=:]\s*['""]?([^'"";\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Sanitizes a string by masking sensitive information like passwords, API keys, and connection strings.
    /// </summary>
    /// <param name="input">The string to sanitize.</param>
    /// <returns>The sanitized string with sensitive information masked.</returns>
    /// <example>
    /// <code>
    /// var message = "Failed to connect with password=secret123";
    /// var sanitized = LogSanitizer.Sanitize(message);
    /// // Returns: "Failed to connect with password=***MASKED***"
    /// </code>
    /// </example>
    public static string Sanitize(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            // Null and empty both return an empty string, never null, so callers can log the
            // result directly.
            return string.Empty;
        }

        var sanitized = input;

        // Masquear passwords en texto plano
        sanitized = PasswordRegex.Replace(sanitized, m =>
            $"{m.Groups[1].Value}={MaskedValue}");

        // Masquear passwords en connection strings
        sanitized = ConnectionStringPasswordRegex.Replace(sanitized, m =>
            $"{m.Groups[1].Value}={MaskedValue}");

        // Masquear API Keys
        sanitized = ApiKeyRegex.Replace(sanitized, m =>
            $"{m.Groups[1].Value}={MaskedValue}");

        return sanitized;
    }

    /// <summary>
    /// Sanitizes a connection string by masking the password portion.
    /// </summary>
    /// <param name="connectionString">The connection string to sanitize.</param>
    /// <returns>The sanitized connection string with the password masked.</returns>
    /// <example>
    /// <code>
    /// var connectionString = "User ID=sa;Password=MyPassword123;Data Source=server";
    /// var sanitized = LogSanitizer.SanitizeConnectionString(connectionString);
    /// // Returns: "User ID=sa;Password=***MASKED***;Data Source=server"
    /// </code>
    /// </example>
    public static string SanitizeConnectionString(string? connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return string.Empty;
        }

        return ConnectionStringPasswordRegex.Replace(connectionString, m =>
            $"{m.Groups[1].Value}={MaskedValue}");
    }

    /// <summary>
    /// Sanitizes a file path by extracting and returning only the filename.
    /// This prevents exposing directory structure information in logs.
    /// </summary>
    /// <param name="path">The full file path to sanitize.</param>
    /// <returns>The filename without the directory path.</returns>
    /// <example>
    /// <code>
    /// var path = @"C:\Users\Admin\Documents\customers.fdb";
    /// var sanitized = LogSanitizer.SanitizePath(path);
    /// // Returns: "customers.fdb"
    /// </code>
    /// </example>
    public static string SanitizePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        try
        {
            // On .NET 8 GetFileName does not throw for invalid path characters, so this catch is
            // only a fallback.
            return Path.GetFileName(path);
        }
        catch
        {
            // Si no es una ruta válida, retornar el string original
            return path;
        }
    }
}
