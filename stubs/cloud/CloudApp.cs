// Stand-in for the Quaberia Insights cloud that commands the gateway service: it approves enrolment
// (for a user signed in through OidcEndpoints), mints device tokens against the enrolled key,
// serves the config snapshot, lists/creates/deletes connections, lists companies, takes shipped
// logs, and runs the SignalR hub (GatewayHub). POST /admin/query sends one tool query to an
// enrolled gateway and prints and returns its answer. In memory, seeded from cloud-seed.json;
// listens on http://localhost:5080 unless --urls says otherwise.
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Quaberia.Insights.Gateway.Contracts;
using System.Text.Json;

namespace Quaberia.Cloud.Stub;

public static class CloudApp
{
    public const string DefaultUrl = "http://localhost:5080";
    public const string GatewayItem = "gateway";

    /// <summary>The audience of the gateway's device assertion (the service's DeviceTokenClient.Audience).</summary>
    public const string DeviceAudience = "quaberia-insights-gateway";

    public sealed record TokenRequest(string GatewayId, string DeviceAssertion);

    public sealed record CreateConnectionRequest(string ConnectorType, string ConnectorName, string DisplayName, string? CompanyId, string? NewCompanyName);

    /// <summary>A tool query to send; everything but the query id defaults to the last enrolled gateway,
    ///   the first connection and that connection's company.</summary>
    public sealed record QueryRequest(string QueryId, JsonElement? Arguments, string? GatewayId, string? ConnectionId, string? CompanyId, int? DeadlineSeconds);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(new CloudState(CloudState.Load(
            builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "cloud-seed.json"))));
        // Query responses can be far larger than SignalR's 32 KB default.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = GatewayLimits.MaxHubMessageBytes);

        var app = builder.Build();
        var state = app.Services.GetRequiredService<CloudState>();
        var hub = app.Services.GetRequiredService<IHubContext<GatewayHub>>();

        // The hub takes only a live device token.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments(GatewayHub.Path))
            {
                if (state.SubjectOf(Bearer(ctx), CloudState.GatewayToken) is not { } gatewayId || !state.Gateways.ContainsKey(gatewayId))
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Items[GatewayItem] = gatewayId;
            }
            await next();
        });
        app.MapHub<GatewayHub>(GatewayHub.Path);
        OidcEndpoints.Map(app, state);

        // The app's enrolment wizard: the signed-in user registers the gateway's public key.
        app.MapPost("/api/gateways/enrol", (HttpContext ctx, BeginEnrolmentResult begin) =>
        {
            if (state.SubjectOf(Bearer(ctx), CloudState.UserToken) is not { } user)
            {
                return Error(401, "Sign in to enrol a gateway.");
            }
            try
            {
                _ = new JsonWebKey(begin.PublicKeyJwk);
            }
            catch (Exception ex) when (ex is ArgumentException or JsonException)
            {
                return Error(400, "The gateway's public key is not a JWK.");
            }
            var gatewayId = "gw-" + Guid.NewGuid().ToString("N")[..12];
            state.Gateways[gatewayId] = new EnrolledGateway(gatewayId, begin.PublicKeyJwk, begin.MachineName, begin.AppVersion);
            state.LastGatewayId = gatewayId;
            Console.WriteLine($"[enrol] {begin.MachineName} (v{begin.AppVersion}) enrolled by {user} as gateway {gatewayId}");
            var origin = Origin(ctx);
            return Results.Ok(new EnrolmentDetails(gatewayId, state.Seed.Tenant.TenantId,
                origin + GatewayHub.Path, origin + "/api/gateways/token", origin + "/api/gateways/config"));
        });

        // The device token: a short-lived ES256 assertion signed with the enrolled key.
        app.MapPost("/api/gateways/token", async (TokenRequest body) =>
        {
            if (!state.Gateways.TryGetValue(body.GatewayId ?? "", out var gateway))
            {
                return Error(401, "Unknown gateway.");
            }
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(body.DeviceAssertion, new TokenValidationParameters
            {
                ValidIssuer = gateway.GatewayId,
                ValidAudience = DeviceAudience,
                IssuerSigningKey = new JsonWebKey(gateway.PublicKeyJwk),
                ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
            });
            if (!result.IsValid || !(result.Claims.TryGetValue("sub", out var sub) && sub as string == gateway.GatewayId))
            {
                return Error(401, "The device assertion is not valid: " + result.Exception?.Message);
            }
            return Results.Ok(new { accessToken = state.IssueToken(CloudState.GatewayToken, gateway.GatewayId, TimeSpan.FromHours(1)), expiresInSeconds = 3600 });
        });

        // The enrolled gateway's own calls, each with its device token.
        var gateways = app.MapGroup("/api/gateways").AddEndpointFilter(async (context, next) =>
        {
            var ctx = context.HttpContext;
            if (state.SubjectOf(Bearer(ctx), CloudState.GatewayToken) is not { } gatewayId || !state.Gateways.ContainsKey(gatewayId))
            {
                return Error(401, "A device token is required.");
            }
            ctx.Items[GatewayItem] = gatewayId;
            return await next(context);
        });

        gateways.MapGet("/config", () => Results.Ok(state.Snapshot()));

        gateways.MapGet("/companies", () => state.Companies().Select(c => new { c.CompanyId, c.Name }));

        gateways.MapGet("/connections", () =>
        {
            var companies = state.Companies();
            return state.Connections().Select(c => new CloudConnectionRow(
                c.ConnectionId, c.ConnectorType, c.ConnectorName, c.DisplayName,
                state.Statuses.TryGetValue(c.ConnectionId, out var s) ? s.Status : "pending",
                c.CompanyId, companies.FirstOrDefault(x => x.CompanyId == c.CompanyId)?.Name ?? ""));
        });

        gateways.MapPost("/connections", async (CreateConnectionRequest body) =>
        {
            SeedCompany? company = null, created = null;
            if (!string.IsNullOrWhiteSpace(body.CompanyId))
            {
                company = state.Companies().FirstOrDefault(c => c.CompanyId == body.CompanyId);
                if (company is null)
                {
                    return Error(404, $"Unknown company '{body.CompanyId}'.");
                }
            }
            else if (string.IsNullOrWhiteSpace(body.NewCompanyName))
            {
                return Error(400, "Pick a company or name a new one.");
            }
            else
            {
                company = created = new SeedCompany("company-" + Guid.NewGuid().ToString("N")[..12], body.NewCompanyName);
            }
            // The connector's settings stay on the gateway; the cloud keeps none.
            var connection = new SeedConnection("conn-" + Guid.NewGuid().ToString("N")[..12], company.CompanyId,
                body.ConnectorType, body.ConnectorName, body.DisplayName, null);
            Console.WriteLine($"[connections] created {connection.ConnectionId} ({body.ConnectorType}) for {company.Name}");
            await NotifyAsync(state.AddConnection(connection, created));
            return Results.Ok(new { connectionId = connection.ConnectionId, companyName = company.Name });
        });

        gateways.MapDelete("/connections/{connectionId}", async (string connectionId) =>
        {
            if (state.RemoveConnection(connectionId) is not { } version)
            {
                return Error(404, $"Unknown connection '{connectionId}'.");
            }
            Console.WriteLine($"[connections] deleted {connectionId}");
            await NotifyAsync(version);
            return Results.NoContent();
        });

        gateways.MapPost("/logs", (HttpContext ctx, GatewayLogBatch batch) =>
        {
            foreach (var e in batch.Events)
            {
                Console.WriteLine($"[log] {ctx.Items[GatewayItem]} {e.TimestampUtc:u} {e.Level} {e.Category}: {e.Message}{(e.Exception is null ? "" : Environment.NewLine + e.Exception)}");
            }
            return Results.NoContent();
        });

        // The one way to query a gateway by hand: sends the query over the hub, prints the answer.
        app.MapPost("/admin/query", async (QueryRequest body) =>
        {
            var gatewayId = body.GatewayId ?? state.LastGatewayId;
            if (gatewayId is null || !state.Gateways.ContainsKey(gatewayId))
            {
                return Error(404, "No such enrolled gateway.");
            }
            var connection = state.Connections().FirstOrDefault(c => body.ConnectionId is null || c.ConnectionId == body.ConnectionId);
            var tool = CloudState.Tools.FirstOrDefault(t => t.ToolId == body.QueryId);
            var deadline = TimeSpan.FromSeconds(body.DeadlineSeconds ?? tool?.InteractiveDeadline.TotalSeconds ?? 30);
            var now = DateTime.UtcNow;
            var request = new GatewayRequestEnvelope("1", Guid.NewGuid().ToString("N"), state.Seed.Tenant.TenantId, gatewayId,
                body.ConnectionId ?? connection?.ConnectionId ?? "", body.CompanyId ?? connection?.CompanyId ?? "",
                body.QueryId, body.Arguments?.GetRawText() ?? "{}", now, now + deadline,
                tool?.MaxRows ?? 100, tool?.MaxResultBytes ?? 1024 * 1024);
            var pending = new TaskCompletionSource<GatewayResponseEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
            state.Pending[request.RequestId] = pending;
            Console.WriteLine($"[query] {request.RequestId} {request.QueryId} {request.ArgumentsJson} -> gateway {gatewayId}, connection {request.ConnectionId}");
            await hub.Clients.Group(GatewayHub.GroupOf(gatewayId)).SendAsync(GatewayHub.ExecuteQuery, request);
            try
            {
                var response = await pending.Task.WaitAsync(deadline + TimeSpan.FromSeconds(5));
                Console.WriteLine(response.Success
                    ? $"[response] {response.RequestId} ok: {response.ResultJson}"
                    : $"[response] {response.RequestId} failed: {response.Error?.Code} {response.Error?.Message}");
                return Results.Ok(response);
            }
            catch (TimeoutException)
            {
                state.Pending.TryRemove(request.RequestId, out _);
                Console.WriteLine($"[response] {request.RequestId} none before the deadline");
                return Error(504, "The gateway did not answer before the deadline.");
            }
        });

        return app;

        async Task NotifyAsync(int version)
        {
            Console.WriteLine($"[config] version {version}: ConfigChanged sent");
            await hub.Clients.Group(GatewayHub.TenantGroup).SendAsync(GatewayHub.ConfigChanged, version);
        }
    }

    public static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    /// <summary>The bearer token of a request (SignalR's WebSocket requests may carry it as access_token).</summary>
    public static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
            : ctx.Request.Query["access_token"].FirstOrDefault();
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
