/*
 * Fetches the gateway's config snapshot from the config URL held in the enrolment record and
 * returns both the parsed snapshot and the raw response text. The request carries a bearer token
 * from DeviceTokenClient, so enrolment must exist before anything is sent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Enrolment;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// Pairs the parsed snapshot with the exact response text it was parsed from.
/// </summary>
public sealed record ConfigFetchResult(GatewayConfigSnapshot Snapshot, string RawJson);

public sealed class CloudConfigClient : IConfigSource
{
    private readonly DeviceIdentityStore _identity;
    private readonly DeviceTokenClient _tokens;
    private readonly IHttpClientFactory _httpClientFactory;

    public CloudConfigClient(DeviceIdentityStore identity, DeviceTokenClient tokens, IHttpClientFactory httpClientFactory)
    {
        _identity = identity;
        _tokens = tokens;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Returns null, without any network call, when no enrolment record exists. Any non-success
    /// HTTP status throws from EnsureSuccessStatusCode. A body that deserializes to null, such as
    /// the JSON literal null, throws InvalidOperationException.
    /// </summary>
    public async Task<ConfigFetchResult?> FetchAsync(CancellationToken cancellationToken)
    {
        var enrolment = _identity.LoadEnrolment();
        if (enrolment is null)
        {
            return null;
        }

        // Uses the same named client as DeviceTokenClient.
        using var http = _httpClientFactory.CreateClient("quaberia-gateway-cloud");
        using var request = new HttpRequestMessage(HttpMethod.Get, enrolment.ConfigUrl);
        // The token client returns its cached token until its refresh time, so a token request is
        // only made once that time has passed.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", await _tokens.GetAccessTokenAsync(cancellationToken));
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var snapshot = JsonSerializer.Deserialize<GatewayConfigSnapshot>(raw, GatewayJson.Options)
                       ?? throw new InvalidOperationException("The cloud returned an empty config snapshot.");
        return new ConfigFetchResult(snapshot, raw);
    }
}
