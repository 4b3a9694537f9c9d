// Stand-in for Windows DPAPI's System.Security.Cryptography.ProtectedData (the package of that
// name, which only works on Windows). Compiled into the gateway service on non-Windows builds.
// It protects for real: AES-256-GCM under a random key kept per scope - the current user's under
// the user's home (~/.local/share/quaberia-dpapi), the local machine's under
// /var/lib/quaberia-dpapi - each folder 0700 and each key file 0600, created on first use.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not a protected blob.");
        }
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        // A blob protected under another key fails its tag check with a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] KeyFor(DataProtectionScope scope)
    {
        var directory = scope == DataProtectionScope.CurrentUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "quaberia-dpapi")
            : "/var/lib/quaberia-dpapi";
        var path = Path.Combine(directory, scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another process created the key first: use that one.
            return File.ReadAllBytes(path);
        }
    }
}
