/*
 * Keeps the gateway's P-256 signing key and its enrolment record under the data directory, caching
 * both in memory behind one lock. The private key is stored as PKCS#8 bytes, DPAPI-protected and
 * wrapped in a JSON file that records the scope. The key is loaded from that file, or generated
 * and written on first use. The public JWK and the thumbprint are both derived from that same
 * cached key. The enrolment record is read from disk at most once. SaveEnrolment and Unenrol
 * update the cache directly, and because Unenrol deletes the key file, the next key request
 * generates a new key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quaberia.Insights.Gateway.Service.Enrolment;

/// <summary>
/// Holds a gateway's device key (private key DPAPI-wrapped to disk) and its enrolment record.
/// </summary>
public sealed class DeviceIdentityStore : IDisposable
{
    private readonly string _dataDirectory;
    private readonly bool _useCurrentUserScope;
    /// <summary>
    /// One lock guards key and enrolment state, so key creation, loading and Unenrol cannot
    /// interleave.
    /// </summary>
    private readonly Lock _gate = new();
    private ECDsa? _key;
    private EnrolmentInfo? _enrolment;
    /// <summary>
    /// Separates "not read yet" from "read and absent". After a first load that finds no file,
    /// _enrolment stays null and the file is not read again.
    /// </summary>
    private bool _enrolmentLoaded;

    public DeviceIdentityStore(string dataDirectory, bool useCurrentUserScope)
    {
        _dataDirectory = dataDirectory;
        _useCurrentUserScope = useCurrentUserScope;
    }

    public string KeyPath => Path.Combine(_dataDirectory, "device.key");
    public string EnrolmentPath => Path.Combine(_dataDirectory, "enrolment.json");

    /// <summary>Returns the device key, creating (and persisting) a new P-256 key on first use.</summary>
    public ECDsa GetOrCreateKey()
    {
        lock (_gate)
        {
            if (_key is not null)
            {
                return _key;
            }

            // An existing key file wins over generation. Its recorded scope is used even if the
            // constructor scope differs.
            if (File.Exists(KeyPath))
            {
                var file = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(KeyPath))
                           ?? throw new InvalidOperationException("device.key is unreadable.");
                var scope = file.Scope == nameof(DataProtectionScope.CurrentUser)
                    ? DataProtectionScope.CurrentUser
                    : DataProtectionScope.LocalMachine;
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(file.Key), null, scope);
                // The curve comes from the imported PKCS#8 data, not from this Create call.
                var loaded = ECDsa.Create();
                loaded.ImportPkcs8PrivateKey(plain, out _);
                return _key = loaded;
            }

            var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var persistScope = _useCurrentUserScope
                ? DataProtectionScope.CurrentUser
                : DataProtectionScope.LocalMachine;
            // The key is persisted before it is cached and returned, so the in-memory key matches
            // what is on disk.
            var blob = ProtectedData.Protect(fresh.ExportPkcs8PrivateKey(), null, persistScope);
            Directory.CreateDirectory(_dataDirectory);
            File.WriteAllText(KeyPath,
                JsonSerializer.Serialize(new KeyFile(persistScope.ToString(), Convert.ToBase64String(blob))));
            return _key = fresh;
        }
    }

    /// <summary>P-256 public key as a JWK.</summary>
    public string GetPublicKeyJwk()
    {
        // Only the public point is exported. For P-256, X and Y are 32 bytes each, giving 43
        // base64url characters apiece.
        var p = GetOrCreateKey().ExportParameters(false);
        var jwk = new
        {
            kty = "EC",
            crv = "P-256",
            x = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.X!),
            y = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.Y!),
            use = "sig",
            alg = "ES256"
        };
        return JsonSerializer.Serialize(jwk);
    }

    /// <summary>SHA-256 over the JWK thumbprint members, base64url.</summary>
    public string GetKeyThumbprint()
    {
        var p = GetOrCreateKey().ExportParameters(false);
        // RFC 7638 thumbprint over the required members, in lexicographic order.
        var material = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.X!)}\",\"y\":\"{Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.Y!)}\"}}";
        // The 32-byte digest encodes to 43 base64url characters. The value changes whenever a new
        // key is generated.
        return Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    public EnrolmentInfo? LoadEnrolment()
    {
        lock (_gate)
        {
            if (_enrolmentLoaded)
            {
                return _enrolment;
            }

            // Uses the same GatewayJson.Options that SaveEnrolment writes with.
            _enrolment = File.Exists(EnrolmentPath)
                ? JsonSerializer.Deserialize<EnrolmentInfo>(File.ReadAllText(EnrolmentPath), GatewayJson.Options)
                : null;
            _enrolmentLoaded = true;
            return _enrolment;
        }
    }

    public void SaveEnrolment(EnrolmentInfo enrolment)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_dataDirectory);
            // The file is written before the cache changes. If the write throws, the cached record
            // stays as it was.
            File.WriteAllText(EnrolmentPath, JsonSerializer.Serialize(enrolment, GatewayJson.Options));
            _enrolment = enrolment;
            _enrolmentLoaded = true;
        }
    }

    /// <summary>Removes the key and enrolment record on disk.</summary>
    public void Unenrol()
    {
        lock (_gate)
        {
            if (File.Exists(EnrolmentPath))
            {
                File.Delete(EnrolmentPath);
            }
            if (File.Exists(KeyPath))
            {
                File.Delete(KeyPath);
            }

            _key?.Dispose();
            _key = null;
            _enrolment = null;
            // Marked as loaded with a null record, so LoadEnrolment reports "not enrolled" without
            // reading disk.
            _enrolmentLoaded = true;
        }
    }

    public void Dispose()
    {
        // Only the key is released and the enrolment cache is kept. A later GetOrCreateKey reloads
        // the key from device.key if that file still exists.
        lock (_gate)
        {
            _key?.Dispose();
            _key = null;
        }
    }

    private sealed record KeyFile(string Scope, string Key);
}
