/*
 * Gets access tokens by posting the gateway id and a freshly signed ES256 JWT assertion to the
 * enrolment's token URL. Tokens are cached until 80% of their stated lifetime has passed. A
 * lock-free check returns the cached token. Otherwise callers queue on a semaphore and check
 * again, so concurrent callers share one refresh request. The gateway must be enrolled, and the
 * signing key comes from DeviceIdentityStore.
 */
using System.Net.Http.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Quaberia.Insights.Gateway.Service.Enrolment;

/// <summary>
/// Mints device-signed JWT assertions and gets access tokens from the cloud.
/// </summary>
public sealed class DeviceTokenClient
{
    public const string Audience = "quaberia-insights-gateway";

    private readonly DeviceIdentityStore _identity;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _accessToken;
    /// <summary>
    /// Starts at MinValue so the time check fails until a token has been fetched.
    /// </summary>
    private DateTimeOffset _refreshAtUtc = DateTimeOffset.MinValue;

    public DeviceTokenClient(DeviceIdentityStore identity, IHttpClientFactory httpClientFactory, TimeProvider clock)
    {
        _identity = identity;
        _httpClientFactory = httpClientFactory;
        _clock = clock;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        if (_accessToken is not null && _clock.GetUtcNow() < _refreshAtUtc)
        {
            return _accessToken;
        }

        await _gate.WaitAsync(ct);
        try
        {
            // Re-checked after acquiring the semaphore: a caller that waited while another
            // refreshed returns the new token without a second request.
            if (_accessToken is not null && _clock.GetUtcNow() < _refreshAtUtc)
            {
                return _accessToken;
            }

            var enrolment = _identity.LoadEnrolment()
                            ?? throw new InvalidOperationException("Gateway is not enrolled.");
            using var http = _httpClientFactory.CreateClient("quaberia-gateway-cloud");
            using var response = await http.PostAsJsonAsync(
                enrolment.TokenUrl,
                new { gatewayId = enrolment.GatewayId, deviceAssertion = CreateAssertion(enrolment.GatewayId) }, ct);
            response.EnsureSuccessStatusCode();
            // Deserialized with GatewayJson.Options, so the mapping of JSON names to AccessToken
            // and ExpiresInSeconds follows those options.
            var parsed = await response.Content.ReadFromJsonAsync<TokenResponse>(GatewayJson.Options, ct)
                         ?? throw new InvalidOperationException("Empty token response.");
            _accessToken = parsed.AccessToken;
            // For example, ExpiresInSeconds 3600 sets refresh 2880 seconds after receipt. A value
            // of 0 sets it to now, so the next call refreshes.
            _refreshAtUtc = _clock.GetUtcNow().AddSeconds(parsed.ExpiresInSeconds * 0.8);
            return _accessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drops the cached token and forces the next call to mint one.</summary>
    public void Invalidate() => _accessToken = null;

    private string CreateAssertion(string gatewayId)
    {
        // The assertion names the gateway id as both iss and sub. It is valid from now for 4
        // minutes, and a random 32-hex-character jti makes each one unique.
        var now = _clock.GetUtcNow().UtcDateTime;
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = gatewayId,
            Audience = Audience,
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddMinutes(4),
            Claims = new Dictionary<string, object> { ["sub"] = gatewayId, ["jti"] = Guid.NewGuid().ToString("N") },
            SigningCredentials = new SigningCredentials(new ECDsaSecurityKey(_identity.GetOrCreateKey()), "ES256")
        };
        return new JsonWebTokenHandler().CreateToken(descriptor);
    }

    private sealed record TokenResponse(string AccessToken, int ExpiresInSeconds);
}
