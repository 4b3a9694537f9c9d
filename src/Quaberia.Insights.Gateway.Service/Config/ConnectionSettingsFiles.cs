/*
 * Stores each connection's settings JSON encrypted with Windows DPAPI, one file per connection id
 * under a "connections" subdirectory. Each file is a small JSON wrapper holding the scope name and
 * the base64 ciphertext. Load decrypts with the scope recorded at save time, not the current
 * constructor setting, so files written under either scope stay readable. Save, Load and Delete
 * reject ids that are not valid file names. DeleteAll only removes files carrying the settings
 * extension.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// Per-connection settings JSON, DPAPI-wrapped to its own file.
/// </summary>
public sealed class ConnectionSettingsFiles
{
    private const string SettingsFileExtension = ".settings.dpapi";

    private readonly string _dataDirectory;
    private readonly bool _useCurrentUserScope;

    public ConnectionSettingsFiles(string dataDirectory, bool useCurrentUserScope)
    {
        _dataDirectory = dataDirectory;
        _useCurrentUserScope = useCurrentUserScope;
    }

    private string Directory => Path.Combine(_dataDirectory, "connections");

    public void Save(string connectionId, string settingsJson)
    {
        var scope = _useCurrentUserScope ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        // No extra entropy is passed. CurrentUser ties the blob to the Windows account that saved
        // it, while LocalMachine lets any account on the machine decrypt it.
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(settingsJson), null, scope);
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(PathFor(connectionId),
            JsonSerializer.Serialize(new SettingsFile(scope.ToString(), Convert.ToBase64String(blob))));
    }

    public string? Load(string connectionId)
    {
        var path = PathFor(connectionId);
        if (!File.Exists(path))
        {
            return null;
        }

        // Only DPAPI failures map to null. Malformed wrapper JSON (JsonException) or a bad base64
        // blob (FormatException) propagate to the caller.
        try
        {
            var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path));
            if (file is null)
            {
                return null;
            }

            // Any scope string other than "CurrentUser" is treated as LocalMachine.
            var scope = file.Scope == nameof(DataProtectionScope.CurrentUser)
                ? DataProtectionScope.CurrentUser
                : DataProtectionScope.LocalMachine;
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(file.Blob), null, scope);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public void Delete(string connectionId)
    {
        var path = PathFor(connectionId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public void DeleteAll()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return;
        }
        // Other files in the directory, and the directory itself, are left in place.
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*" + SettingsFileExtension))
        {
            File.Delete(file);
        }
    }

    private string PathFor(string connectionId)
    {
        // For example, "a/b" throws here because '/' is an invalid file-name character. The id
        // therefore cannot add path segments.
        if (connectionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException($"Connection id '{connectionId}' is not filename-safe.", nameof(connectionId));
        }
        // For example, id "pg-main" maps to connections/pg-main.settings.dpapi under the data
        // directory.
        return Path.Combine(Directory, connectionId + SettingsFileExtension);
    }

    private sealed record SettingsFile(string Scope, string Blob);
}
