using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Enrolment;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// Device-authenticated calls to the cloud's gateway CRUD endpoints (functional spec §4.6).
/// Each request bears a short-lived access token from
/// <see cref="DeviceTokenClient"/>, which the cloud checks against the device record on every
/// call.
/// </summary>
public sealed class GatewayCloudClient(
    DeviceIdentityStore identity,
    DeviceTokenClient tokens,
    IHttpClientFactory httpClientFactory)
{
    /// <summary>Lists the device's connections (metadata only, never secrets).</summary>
    public async Task<IReadOnlyList<CloudConnectionRow>> ListConnectionsAsync(CancellationToken ct)
    {
        // A null JSON body maps to an empty list, so callers never see null.
        using var response = await SendAsync(HttpMethod.Get, "connections", null, ct);
        return await response.Content.ReadFromJsonAsync<List<CloudConnectionRow>>(GatewayJson.Options, ct)
            ?? [];
    }

    /// <summary>
    /// Lists the tenant's active companies with their Quaberia Insights tenant ids (if any), for the
    /// wizard's company picker (functional spec §6.5).
    /// </summary>
    public async Task<IReadOnlyList<CompanyRow>> ListCompaniesAsync(CancellationToken ct)
    {
        // A null JSON body maps to an empty list, so callers never see null.
        using var response = await SendAsync(HttpMethod.Get, "companies", null, ct);
        return await response.Content.ReadFromJsonAsync<List<CompanyRow>>(GatewayJson.Options, ct)
            ?? [];
    }

    /// <summary>
    /// Creates a connection under <paramref name="companyId"/>, or — with a blank company id —
    /// a new company stub named <paramref name="newCompanyName"/>. Returns the new connection id
    /// and the company's display name (functional spec §6.5).
    /// </summary>
    public async Task<(string ConnectionId, string CompanyName)> CreateConnectionAsync(
        string connectorType, string connectorName, string displayName,
        string companyId, string newCompanyName, CancellationToken ct)
    {
        // A blank companyId is sent as-is; the cloud then creates a company stub from
        // newCompanyName.
        using var response = await SendAsync(HttpMethod.Post, "connections",
            JsonContent.Create(new
            {
                connectorType,
                connectorName,
                displayName,
                companyId,
                newCompanyName,
            }, options: GatewayJson.Options), ct);

        // The response is parsed as a raw document, not a typed row, because only two fields are
        // read.
        var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        // GetProperty throws KeyNotFoundException if the field is absent; a JSON null id becomes
        // InvalidOperationException.
        var connectionId = body.RootElement.GetProperty("connectionId").GetString()
            ?? throw new InvalidOperationException("The cloud returned no connection id.");
        // A null company name becomes an empty string rather than failing the create.
        var resolvedCompanyName = body.RootElement.GetProperty("companyName").GetString() ?? "";
        return (connectionId, resolvedCompanyName);
    }

    /// <summary>
    /// Deletes a connection (functional spec §4.7). The cloud deactivates the linked tenant and
    /// signals the desktop gateway to tidy up local settings and projections.
    /// </summary>
    public async Task DeleteConnectionAsync(string connectionId, CancellationToken ct)
    {
        // The response is disposed unread; SendAsync has already thrown on any non-success status.
        using var _ = await SendAsync(
            HttpMethod.Delete, "connections/" + connectionId, null, ct);
    }

    /// <summary>
    /// Ships a batch of the gateway's own diagnostic log entries to the cloud (functional spec
    /// §13.2). Fire-and-forget from the gateway's perspective — a failure here is swallowed by
    /// the caller's best-effort <see cref="Logging.LogShipper"/>.
    /// </summary>
    public async Task ShipLogsAsync(GatewayLogBatch batch, CancellationToken ct)
    {
        // Disposed unread, like the delete; only the success status matters here.
        using var _ = await SendAsync(HttpMethod.Post, "logs",
            JsonContent.Create(batch, options: GatewayJson.Options), ct);
    }

    /// <summary>
    /// Returns a success response the caller must dispose; on failure it disposes the response and
    /// throws HttpRequestException carrying the status code.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string relativePath, HttpContent? content, CancellationToken ct)
    {
        // Enrolment is reloaded on every call, so a re-enrolment takes effect on the next request.
        var enrolment = identity.LoadEnrolment()
            ?? throw new InvalidOperationException("Gateway is not enrolled.");
        // The CRUD base is the part of ConfigUrl before its last "/config" segment.
        var gatewaysBase = enrolment.ConfigUrl[..enrolment.ConfigUrl.LastIndexOf(
            "/config", StringComparison.Ordinal)];

        // Each call creates its own client from the factory, so handler lifetime is left to
        // IHttpClientFactory.
        using var http = httpClientFactory.CreateClient("quaberia-gateway-cloud");
        using var request = new HttpRequestMessage(method, gatewaysBase + "/" + relativePath);
        // A token is fetched per request; the cloud rechecks it against the device record every
        // time.
        request.Headers.Authorization =
            new("Bearer", await tokens.GetAccessTokenAsync(ct));
        request.Content = content;

        var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The status is captured before the error body is read and the response disposed.
            var status = response.StatusCode;
            var message = await ReadErrorAsync(response, ct);
            response.Dispose();
            // The cloud's own error text is preferred, e.g. "The cloud returned 404 for DELETE
            // connections/abc." only when the body has no "error" string.
            throw new HttpRequestException(
                message ?? $"The cloud returned {(int)status} for {method} {relativePath}.",
                null, status);
        }

        return response;
    }

    /// <summary>
    /// Reads the cloud's <c>{ "error": "..." }</c> response body, when present, without failing
    /// if it's missing or unparseable — any caller falls back to its own message.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which yields null below.
            var content = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var errorElement)
                && errorElement.ValueKind == JsonValueKind.String
                    ? errorElement.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
