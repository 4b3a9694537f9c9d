using Duende.IdentityModel.OidcClient;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// Browser-based sign-in against Kinde: OpenID Connect with PKCE over the
/// system browser and a loopback callback listener, via
/// Duende.IdentityModel.OidcClient. Without a configured domain it runs in
/// dev mode and yields no token.
/// </summary>
internal sealed class KindeSignIn : IUserSignIn
{
    private readonly string _domain, _clientId, _cloudBaseUrl;

    public KindeSignIn(string domain, string clientId, string? cloudBaseUrl = null)
    {
        _domain = domain;
        _clientId = clientId;
        _cloudBaseUrl = cloudBaseUrl;
    }

    /// <summary>
    /// A blank or whitespace domain means no identity provider is configured, so sign-in yields no
    /// token instead of failing.
    /// </summary>
    public bool IsDevMode => string.IsNullOrWhiteSpace(_domain);

    public async Task<string?> SignInAsync(CancellationToken cancellationToken = default)
    {
        if (IsDevMode) return null;

        // The redirect target after the callback comes from the constructor value, or the program
        // config when none was given.
        var browser = new SystemBrowser(_cloudBaseUrl ?? Program.Config.CloudBaseUrl);
        var options = new OidcClientOptions
        {
            Authority = _domain,
            ClientId = _clientId,
            Scope = "openid profile email",
            RedirectUri = browser.RedirectUri,
            Browser = browser,
        };

        var result = await new OidcClient(options).LoginAsync(new LoginRequest(), cancellationToken);
        // Errors become exceptions, so callers see either a token or a throw, and null only in dev
        // mode.
        if (result.IsError)
            throw new InvalidOperationException($"Sign-in failed: {result.Error}");

        return result.AccessToken;
    }
}
