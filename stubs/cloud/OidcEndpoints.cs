// Stand-in for the sign-in service (Kinde) the app's KindeSignIn signs in against through
// Duende.IdentityModel.OidcClient: OpenID Connect discovery, authorize (code flow with PKCE S256),
// token, userinfo and keys. There is no password: authorize signs the seeded user in at once and
// redirects back with a code. The access token it issues is what the enrolment call takes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Quaberia.Cloud.Stub;

/// <summary>
/// Maps the sign-in endpoints onto the app around one RSA signing key and one in-memory table of
/// one-time codes. Authorize files a Grant under a fresh code and sends it back through the
/// redirect. Token removes that grant, checks it against the form and the PKCE verifier, and
/// returns a signed ID token with an opaque access token from CloudState, which userinfo then
/// accepts.
/// </summary>
public static class OidcEndpoints
{
    private sealed record Grant(string ClientId, string RedirectUri, string? Nonce, string CodeChallenge, DateTime ExpiresUtc);

    public static void Map(WebApplication app, CloudState state)
    {
        // The key is made anew at each start and never stored, so ID tokens signed before a
        // restart no longer match the published keys, whereas a real sign-in service keeps its
        // signing keys across restarts.
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
        var codes = new ConcurrentDictionary<string, Grant>();
        var seed = state.Seed;

        app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) =>
        {
            var origin = CloudApp.Origin(ctx);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = origin,
                ["authorization_endpoint"] = origin + "/connect/authorize",
                ["token_endpoint"] = origin + "/connect/token",
                ["userinfo_endpoint"] = origin + "/connect/userinfo",
                ["jwks_uri"] = origin + "/.well-known/jwks.json",
                ["response_types_supported"] = new[] { "code" },
                ["grant_types_supported"] = new[] { "authorization_code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["scopes_supported"] = new[] { "openid", "profile", "email" },
                ["token_endpoint_auth_methods_supported"] = new[] { "none" },
            });
        });

        app.MapGet("/.well-known/jwks.json", () =>
        {
            var p = key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[] { new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } },
            });
        });

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            string redirectUri = q["redirect_uri"].ToString();
            // An unknown client or redirect gets no redirect at all.
            if (q["client_id"] != seed.ClientId || !seed.RedirectUris.Contains(redirectUri))
            {
                return Results.BadRequest("Unknown client_id or redirect_uri.");
            }
            var answer = new Dictionary<string, string?> { ["state"] = q["state"] };
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
            {
                answer["error"] = "invalid_request";
                return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
            }
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            codes[code] = new Grant(seed.ClientId, redirectUri, q["nonce"], q["code_challenge"]!, DateTime.UtcNow.AddMinutes(5));
            answer["code"] = code;
            Console.WriteLine($"[sign-in] {seed.User.Email} signed in (no password)");
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
        });

        app.MapPost("/connect/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var verifier = form["code_verifier"].ToString();
            if (form["grant_type"] != "authorization_code"
                || !codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.ExpiresUtc < DateTime.UtcNow
                || form["client_id"] != grant.ClientId
                || form["redirect_uri"] != grant.RedirectUri
                || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.CodeChallenge)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }

            var user = seed.User;
            var now = DateTime.UtcNow;
            var claims = new Dictionary<string, object> { ["sub"] = user.Sub, ["name"] = user.Name, ["email"] = user.Email };
            if (grant.Nonce is not null)
            {
                claims["nonce"] = grant.Nonce;
            }
            var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = CloudApp.Origin(ctx),
                Audience = grant.ClientId,
                IssuedAt = now,
                NotBefore = now,
                Expires = now.AddMinutes(10),
                Claims = claims,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            return Results.Json(new
            {
                access_token = state.IssueToken(CloudState.UserToken, user.Sub, TimeSpan.FromHours(1)),
                id_token = idToken,
                token_type = "Bearer",
                expires_in = 3600,
                scope = "openid profile email",
            });
        });

        app.MapGet("/connect/userinfo", (HttpContext ctx) =>
            state.SubjectOf(CloudApp.Bearer(ctx), CloudState.UserToken) == seed.User.Sub
                ? Results.Json(new { sub = seed.User.Sub, name = seed.User.Name, email = seed.User.Email })
                : Results.Unauthorized());

        // Where the app's loopback listener sends the browser once the code is taken.
        app.MapGet("/desktop/signed-in", () => Results.Text("Signed in. You can close this window and return to the gateway app."));
    }
}
