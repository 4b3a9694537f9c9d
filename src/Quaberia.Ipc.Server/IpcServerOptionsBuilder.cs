using System.Security.Principal;
using System.Text.Json;

namespace Quaberia.Ipc.Server;

public sealed class IpcServerOptionsBuilder
{
    /// <summary>
    /// Kept index-aligned with _descriptions: every add appends to both lists together.
    /// </summary>
    private readonly List<SecurityIdentifier> _sids = new();
    private readonly List<string> _descriptions = new();
    private string? _pipeName;
    private int? _protocolVersion;
    /// <summary>
    /// Matches the default on IpcServerOptions; values below 1 are rejected in Build.
    /// </summary>
    private int _maxConnections = 8;
    private Action<JsonSerializerOptions>? _configureJson;
    private bool _spikeAcl;
    private bool _allLocalUsers;

    /// <summary>
    /// Bare pipe name, for example <c>quaberia-tray-svc-a1b2c3d4</c> - the <c>\\.\pipe\</c> prefix
    /// is added by the transport. There is deliberately no default: two products on one shared
    /// default name would share a pipe and therefore cross their authorization boundaries.
    /// </summary>
    public IpcServerOptionsBuilder WithPipeName(string pipeName)
    {
        _pipeName = pipeName;
        return this;
    }

    /// <summary>
    /// Integer version the client compares on connect, so that a stale client reports
    /// "please update" instead of failing on an unrecognised method halfway through a job.
    /// No default: forcing the caller to state it means nobody ships a service without having
    /// decided the answer.
    /// </summary>
    public IpcServerOptionsBuilder WithProtocolVersion(int version)
    {
        _protocolVersion = version;
        return this;
    }

    public IpcServerOptionsBuilder WithMaxConcurrentConnections(int max)
    {
        _maxConnections = max;
        return this;
    }

    /// <summary>
    /// Allows a local group by name, resolved to its SID now - a missing group fails the build
    /// rather than producing a service that silently accepts or refuses everyone.
    /// </summary>
    public IpcServerOptionsBuilder AllowClientGroup(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(groupName));
        }

        try
        {
            // Translate resolves the name against the local machine or domain at call time, so the
            // group must already exist when the options are configured.
            SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(groupName).Translate(typeof(SecurityIdentifier));
            _sids.Add(sid);
            // For example "QuaberiaUsers (S-1-5-21-…-1004)" is the form used for startup logging.
            _descriptions.Add(groupName + " (" + sid.Value + ")");
        }
        catch (IdentityNotMappedException ex)
        {
            throw new IpcConfigurationException(
                $"IPC client group '{groupName}' could not be resolved to a SID. Create the group " +
                $"during install, or fix the name in the service configuration. Underlying error: {ex.Message}");
        }

        return this;
    }

    /// <summary>
    /// Allows a specific SID directly - used where the group already exists as a SID, and for
    /// service SIDs of the form <c>S-1-5-80-&lt;hash of the service name&gt;</c>.
    /// </summary>
    public IpcServerOptionsBuilder AllowClientSid(SecurityIdentifier sid, string description)
    {
        if (sid is null)
        {
            throw new ArgumentNullException(nameof(sid));
        }

        // Adding the same SID twice is not rejected; it produces duplicate ACL entries and
        // descriptions.
        _sids.Add(sid);
        _descriptions.Add(description + " (" + sid.Value + ")");
        return this;
    }

    /// <summary>
    /// Every locally logged-on user may connect, and the authorization policy becomes the only
    /// gate that matters - so a contract that relies on this MUST authorize every mutating
    /// method.
    /// </summary>
    public IpcServerOptionsBuilder AllowAllLocalUsers()
    {
        // The flag is set before the SID is added; both are recorded together so the options can
        // report this broad grant.
        _allLocalUsers = true;
        // Off Windows there are no SIDs: the listener opens the pipe's socket file to every local
        // user instead.
        if (!OperatingSystem.IsWindows())
        {
            return this;
        }

        return AllowClientSid(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            "Authenticated Users (all local users)");
    }

    /// <summary>
    /// SPIKE ONLY. Allows the INTERACTIVE group, which matches any process running in an
    /// interactive logon session.
    /// </summary>
    public IpcServerOptionsBuilder AllowInteractiveUsersForLocalSpikeOnly()
    {
        _spikeAcl = true;
        return AllowClientSid(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            "INTERACTIVE (spike only)");
    }

    public IpcServerOptionsBuilder ConfigureJson(Action<JsonSerializerOptions> configure)
    {
        _configureJson = configure;
        return this;
    }

    internal IpcServerOptions Build()
    {
        if (string.IsNullOrWhiteSpace(_pipeName))
        {
            throw new IpcConfigurationException(
                "No IPC pipe name configured. Call WithPipeName(\"quaberia-<product>-<instance>\") in " +
                "AddQuaberiaIpcServer(...). There is no default: a shared default name would place two " +
                "products on one pipe and merge their authorization boundaries.");
        }

        // Either slash would turn the bare name into a path below the pipe namespace, so both are
        // refused.
        if (_pipeName.IndexOf('\\') >= 0 || _pipeName.IndexOf('/') >= 0)
        {
            throw new IpcConfigurationException(
                $"IPC pipe name '{_pipeName}' must not contain slashes. Supply the bare name only - " +
                $"the '\\\\.\\pipe\\' prefix is added for you.");
        }

        if (_protocolVersion is null)
        {
            throw new IpcConfigurationException(
                "No IPC protocol version configured. Call WithProtocolVersion(n). The client compares " +
                "this on connect so that a stale GUI reports 'please update' instead of failing on an " +
                "unrecognised method halfway through a job.");
        }

        // Checked after the name and version, so the first missing setting is the one reported.
        if (_sids.Count == 0 && !_allLocalUsers)
        {
            throw new IpcConfigurationException(
                "No IPC clients are permitted. Call AllowClientGroup(\"<group>\") to grant the group your " +
                "installer creates, or AllowAllLocalUsers() if every local user may connect and the " +
                "authorization policy gates every mutating method. For a dev-box spike only, call " +
                "AllowInteractiveUsersForLocalSpikeOnly(). There is deliberately no default - an implicit " +
                "grant here is how a low-privilege local process ends up talking to a LocalSystem service.");
        }

        if (_maxConnections < 1)
        {
            throw new IpcConfigurationException("MaxConcurrentConnections must be at least 1.");
        }

        return new IpcServerOptions
        {
            PipeName = _pipeName,
            ProtocolVersion = _protocolVersion.Value,
            MaxConcurrentConnections = _maxConnections,
            AllowedClientSids = _sids.AsReadOnly(),
            AllowedClientDescriptions = _descriptions.AsReadOnly(),
            ConfigureJson = _configureJson,
            UsingSpikeAcl = _spikeAcl,
            AllowsAllLocalUsers = _allLocalUsers
        };
    }
}
