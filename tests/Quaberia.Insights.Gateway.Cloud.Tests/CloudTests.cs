/*
 * Runs the gateway's cloud jobs end to end against an in-process cloud app on a loopback port,
 * with the gateway's singletons built over a fresh data directory. InitializeAsync starts the
 * cloud app and records its bound address as the origin. The OIDC authority and every request in
 * the tests are built from that origin. EnrolAsync signs in through OidcClient, with
 * RedirectReader in place of a browser. It then has the gateway begin enrolment, posts that
 * payload to the cloud's enrol endpoint with the user's token, and hands the reply back to the
 * gateway to complete enrolment. Both tests enrol first and then check device tokens, cloud calls
 * and a hub-routed query.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Quaberia.Cloud.Stub;
using Quaberia.Insights.Gateway.Service;
using ServiceHost = Quaberia.Insights.Gateway.Service.Tests.Gateway;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Ipc;
using Quaberia.Insights.Gateway.Service.Logging;
using Quaberia.Insights.Gateway.Service.Projections;
using Quaberia.Insights.Gateway.Service.Transport;
using Quaberia.Insights.Gateway.Service.Worker;

namespace Quaberia.Insights.Gateway.Cloud.Tests;

/// <summary>The gateway's cloud jobs against the cloud stand-in, started here on a free loopback port.</summary>
public sealed class CloudTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the real address is only known after
    /// StartAsync, when InitializeAsync reads it from Urls.
    /// </summary>
    private readonly WebApplication _cloud = CloudApp.Create(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// Built without any cloud address; the only details it gets from the cloud are the enrolment
    /// details EnrolAsync passes to CompleteEnrolmentAsync.
    /// </summary>
    private readonly ServiceProvider _gateway = ServiceHost.Build(ServiceHost.NewDataDirectory());
    /// <summary>
    /// Empty until InitializeAsync runs, so no test or EnrolAsync may use it before then.
    /// </summary>
    private string _origin = "";

    public async Task InitializeAsync()
    {
        await _cloud.StartAsync();
        // Because port 0 was requested, the first entry of Urls holds the address actually bound,
        // with the assigned port in place of 0.
        _origin = _cloud.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // Disposed in reverse order of dependence: the gateway, which calls the cloud, goes before
        // the cloud app.
        await _gateway.DisposeAsync();
        await _cloud.DisposeAsync();
    }

    [Fact]
    public async Task Enrolment_then_a_device_token_the_cloud_takes()
    {
        // Everything asserted below relies on the enrolment this call stores in the gateway.
        var details = await EnrolAsync();

        // If LoadEnrolment returned null, reading GatewayId throws and the test fails there rather
        // than at the comparison.
        Assert.Equal(details.GatewayId, _gateway.GetRequiredService<DeviceIdentityStore>().LoadEnrolment()!.GatewayId);
        // A non-empty token shows the device authenticated to the cloud with its enrolled
        // identity.
        Assert.NotEmpty(await _gateway.GetRequiredService<DeviceTokenClient>().GetAccessTokenAsync(default));
        // The gateway's own calls, under the base taken from the config URL, take that token.
        var companies = await _gateway.GetRequiredService<GatewayCloudClient>().ListCompaniesAsync(default);
        // The seeded company id must appear in what the cloud lists for this gateway.
        Assert.Contains(companies, c => c.CompanyId == "company-demo");
    }

    /// <summary>
    /// The null case leaves connectionId unset and must succeed; a connection id the gateway holds
    /// no connection for must fail with the given error code.
    /// </summary>
    [Theory]
    [InlineData(null, null)] // the seeded Sage 50 connection, read from the Sage stand-in
    [InlineData("conn-elsewhere", "connection_not_authorized")]
    public async Task A_query_sent_through_the_hub_is_answered_by_the_worker(string? connectionId, string? errorCode)
    {
        await EnrolAsync();
        var sp = _gateway;
        var identity = sp.GetRequiredService<DeviceIdentityStore>();
        var transport = sp.GetRequiredService<IDesktopTransport>();
        var state = sp.GetRequiredService<GatewayState>();
        // The worker is built by hand rather than resolved, so the test starts and stops it;
        // CloudConfigClient, LogShipper and GatewayWorker are not registered by Gateway.Build.
        var worker = new GatewayWorker(identity, transport,
            new CloudConfigClient(identity, sp.GetRequiredService<DeviceTokenClient>(), sp.GetRequiredService<IHttpClientFactory>()),
            state, sp.GetRequiredService<ProjectionStore>(), sp.GetRequiredService<PluginRegistry>(), sp.GetRequiredService<SyncScheduler>(),
            new LogShipper(identity, sp.GetRequiredService<GatewayCloudClient>(), NullLogger<LogShipper>.Instance),
            TimeProvider.System, NullLogger<GatewayWorker>.Instance);
        await worker.StartAsync(default);
        // Polls up to 100 times at 100 ms, about 10 seconds, until the transport reports Connected
        // and the applied config holds conn-sage-demo; if that never happens the loop just ends
        // and the query fails instead.
        for (var i = 0; i < 100 && (transport.ConnectionState != "Connected" || state.FindConnection("conn-sage-demo") is null); i++)
        {
            await Task.Delay(100);
        }

        using var http = new HttpClient();
        // The anonymous object is serialized with connectionId as null in the first case.
        var answer = await http.PostAsJsonAsync(_origin + "/admin/query",
            new { queryId = "parties_list_parties", arguments = new { limit = 5 }, connectionId });
        var response = await answer.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        // Stopped before the asserts, so a failed assert does not leave the worker running.
        await worker.StopAsync(default);

        // success must be true exactly when no error code is expected; the raw response is the
        // failure message.
        Assert.True(response.GetProperty("success").GetBoolean() == (errorCode is null), response.ToString());
        if (errorCode is null)
        {
            // A success carries its rows as a JSON string, checked for a seeded party name.
            Assert.Contains("Acme Garden Centres", response.GetProperty("resultJson").GetString());
        }
        else
        {
            Assert.Equal(errorCode, response.GetProperty("error").GetProperty("code").GetString());
        }
    }

    /// <summary>The app's enrolment: sign in (the stand-in asks no password), the service's
    ///   BeginEnrolment, the cloud's enrol call, the service's CompleteEnrolment.</summary>
    private async Task<EnrolmentDetails> EnrolAsync()
    {
        // Authority is the cloud app itself, so discovery, authorize and token calls all go to the
        // loopback origin; nothing listens on the redirect URI because RedirectReader reads the
        // redirect instead of following it.
        var signIn = await new OidcClient(new OidcClientOptions
        {
            Authority = _origin,
            ClientId = "quaberia-insights-gateway",
            Scope = "openid profile email",
            RedirectUri = "http://127.0.0.1:59123/callback",
            Browser = new RedirectReader(),
        }).LoginAsync(new LoginRequest());
        Assert.False(signIn.IsError, signIn.Error);

        var admin = _gateway.GetRequiredService<GatewayAdminEndpoint>();
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, _origin + "/api/gateways/enrol")
        {
            Content = JsonContent.Create(await admin.BeginEnrolmentAsync()),
        };
        // The user's access token from sign-in, not a device token, authorizes the enrol call.
        request.Headers.Authorization = new("Bearer", signIn.AccessToken);
        // EnsureSuccessStatusCode throws on a non-2xx reply, so a refused enrolment fails here
        // rather than at deserialization.
        var details = await (await http.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<EnrolmentDetails>();
        await admin.CompleteEnrolmentAsync(details!);
        return details!;
    }

    /// <summary>The browser's part: follows authorize to its redirect and hands the callback URL back.</summary>
    private sealed class RedirectReader : IBrowser
    {
        /// <summary>
        /// With redirects off, the authorize reply's Location header is the callback URL that
        /// OidcClient parses and exchanges for tokens. If the reply has no Location header, the
        /// null-forgiving read throws.
        /// </summary>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await http.GetAsync(options.StartUrl, cancellationToken);
            return new BrowserResult { ResultType = BrowserResultType.Success, Response = response.Headers.Location!.ToString() };
        }
    }
}
