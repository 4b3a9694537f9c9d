// Stand-in for the Quaberia Insights cloud's records: the tenant, its signed-in user, companies and
// connections, the enrolled gateways and the tokens issued to them. Held in memory, seeded from
// cloud-seed.json at start, lost on exit (a gateway enrolled before a restart enrols again).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Platform;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Cloud.Stub;

public sealed record Seed(
    string ClientId,
    string[] RedirectUris,
    SeedTenant Tenant,
    SeedUser User,
    List<SeedCompany> Companies,
    List<SeedConnection> Connections,
    GatewayPolicies Policies,
    SeedQueryPolicy QueryPolicy);

public sealed record SeedTenant(string TenantId, string Name, bool Disabled);

public sealed record SeedUser(string Sub, string Email, string Name);

public sealed record SeedCompany(string CompanyId, string Name);

/// <summary>A connection; Settings is the connector's own settings object (empty for one the gateway
///   created, whose settings stay on the gateway).</summary>
public sealed record SeedConnection(
    string ConnectionId,
    string CompanyId,
    string ConnectorType,
    string ConnectorName,
    string DisplayName,
    JsonElement? Settings);

/// <summary>The execution policy the snapshot gives every tool.</summary>
public sealed record SeedQueryPolicy(string ExecutionPolicy, int MaximumProjectionAgeSeconds, bool AllowStaleWhenOffline);

public sealed record EnrolledGateway(string GatewayId, string PublicKeyJwk, string MachineName, string AppVersion);

public sealed class CloudState
{
    public const string UserToken = "user";
    public const string GatewayToken = "gateway";

    private readonly Lock _gate = new();
    private readonly ConcurrentDictionary<string, (string Kind, string Subject, DateTime ExpiresUtc)> _tokens = new();
    private int _configVersion = 1;

    public CloudState(Seed seed) => Seed = seed;

    public Seed Seed { get; }

    public ConcurrentDictionary<string, EnrolledGateway> Gateways { get; } = new();

    /// <summary>The gateway enrolled last, which a query names by default.</summary>
    public string? LastGatewayId { get; set; }

    /// <summary>Each connection's status from the latest heartbeat that reported it.</summary>
    public ConcurrentDictionary<string, ConnectionStatusInfo> Statuses { get; } = new();

    /// <summary>Tool queries sent to a gateway and not yet answered, by request id.</summary>
    public ConcurrentDictionary<string, TaskCompletionSource<GatewayResponseEnvelope>> Pending { get; } = new();

    /// <summary>The tools the cloud issues: the catalogue's implemented tools and the data-health check.</summary>
    public static IEnumerable<ToolDefinition> Tools => ToolCatalogue.Implemented.Append(PlatformToolGroup.DataHealth);

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), JsonSerializerOptions.Web)
        ?? throw new InvalidOperationException($"{path} is empty.");

    public string IssueToken(string kind, string subject, TimeSpan lifetime)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = (kind, subject, DateTime.UtcNow + lifetime);
        return token;
    }

    /// <summary>The subject a live token of this kind was issued to, or null.</summary>
    public string? SubjectOf(string? token, string kind) =>
        token is not null && _tokens.TryGetValue(token, out var t) && t.Kind == kind && t.ExpiresUtc > DateTime.UtcNow
            ? t.Subject
            : null;

    public List<SeedCompany> Companies()
    {
        lock (_gate) return [.. Seed.Companies];
    }

    public List<SeedConnection> Connections()
    {
        lock (_gate) return [.. Seed.Connections];
    }

    /// <summary>Adds a connection (and a company when none is named); returns the new config version.</summary>
    public int AddConnection(SeedConnection connection, SeedCompany? newCompany)
    {
        lock (_gate)
        {
            if (newCompany is not null)
            {
                Seed.Companies.Add(newCompany);
            }
            Seed.Connections.Add(connection);
            return ++_configVersion;
        }
    }

    /// <summary>Removes a connection; returns the new config version, or null for an unknown id.</summary>
    public int? RemoveConnection(string connectionId)
    {
        lock (_gate)
        {
            return Seed.Connections.RemoveAll(c => c.ConnectionId == connectionId) == 0 ? null : ++_configVersion;
        }
    }

    public GatewayConfigSnapshot Snapshot()
    {
        var policy = Seed.QueryPolicy;
        lock (_gate)
        {
            return new GatewayConfigSnapshot(
                _configVersion,
                [.. Seed.Connections.Select(c => new GatewayConnectionConfig(
                    c.ConnectionId, c.CompanyId, c.ConnectorType, c.DisplayName, c.Settings?.GetRawText() ?? ""))],
                Seed.Policies,
                [.. Tools.Select(t => new GatewayQueryPolicy(
                    t.ToolId, policy.ExecutionPolicy, policy.MaximumProjectionAgeSeconds, policy.AllowStaleWhenOffline,
                    t.MaxRows, t.MaxResultBytes))]);
        }
    }
}
