using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;

namespace Quaberia.Ipc.Client;

/// <summary>
/// Fluent builder for <see cref="IpcClientOptions"/>.
///
/// Two rules are enforced at build time, because both exist to stop the most common
/// way this kind of connection is misused:
///
/// 1. <b>A connection cannot be built without a verification policy.</b>
///    <see cref="Build"/> throws unless you configure at least a service-session
///    requirement, or explicitly opt into the development-only insecure mode.
///
/// 2. <b>The insecure mode cannot be shipped by accident.</b>
///    Even when you ask for it, <see cref="Build"/> honours it only in a Debug build
///    (or with <c>QUABERIA_IPC_SPIKE=1</c> set, which is how the spike's own tests run).
///    In a release build the same call throws.
/// </summary>
public sealed class IpcClientOptionsBuilder
{
    /// <summary>
    /// Every field stays null, false or at its default until a With/Require/Allow call sets it;
    /// Build treats an unset verification field as "no requirement", not as "accept anything".
    /// </summary>
    private string? _pipeName;
    private int? _protocolVersion;
    private readonly List<Type> _contracts = new();
    private readonly List<(Type Contract, object Instance)> _callbacks = new();

    /// <summary>
    /// Process name, service session and image path are the three "real" requirements checked by
    /// Build; the signer subject only counts together with the image path, which
    /// RequireSignedServerImage sets in the same call.
    /// </summary>
    private string? _expectedProcessName;
    private bool _requireServiceSession;
    private string? _imagePath;
    private string? _signerSubject;
    /// <summary>
    /// Mutually exclusive with every real requirement; Build throws if both are set, so the
    /// verifier never sees a half-disabled policy.
    /// </summary>
    private bool _verificationDisabled;
    /// <summary>
    /// Mutually exclusive with _requireServiceSession; Build throws if both are set.
    /// </summary>
    private bool _allowConsoleHostedServer;
    private bool _allowServerImpersonation;
    /// <summary>
    /// Applied twice per attempt: once to the pipe connect and again, separately, to the protocol
    /// handshake, so one attempt can take up to twice this long.
    /// </summary>
    private TimeSpan _connectTimeout = TimeSpan.FromSeconds(10);
    private bool _autoReconnect = true;
    /// <summary>
    /// Ceiling for the reconnect backoff, which starts at 250 ms and doubles: 250, 500, 1000, ...
    /// and then stays at 30000 ms.
    /// </summary>
    private TimeSpan _maxReconnectDelay = TimeSpan.FromSeconds(30);
    private SynchronizationContext? _syncContext;
    private Action<JsonSerializerOptions>? _configureJson;

    /// <summary>Named pipe to connect to. No <c>\\.\pipe\</c> prefix.</summary>
    public IpcClientOptionsBuilder WithPipeName(string pipeName)
    {
        _pipeName = pipeName;
        return this;
    }

    /// <summary>
    /// Protocol version this client was generated against. The server must report the
    /// same number or the connection fails immediately.
    /// </summary>
    public IpcClientOptionsBuilder WithProtocolVersion(int version)
    {
        _protocolVersion = version;
        return this;
    }

    /// <summary>Expose the contract as a proxy. Call once per contract.</summary>
    public IpcClientOptionsBuilder AddContract<TContract>() where TContract : class
    {
        // Duplicates are not rejected here; the connection keys proxies by type, so a repeated
        // contract ends up with one proxy.
        _contracts.Add(typeof(TContract));
        return this;
    }

    /// <summary>Register an implementation the server may call back into us with.</summary>
    public IpcClientOptionsBuilder AddClientCallback<TContract>(TContract instance)
        where TContract : class
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The instance is held as given and registered on every new JsonRpc, so the same object
        // serves callbacks across reconnects.
        _callbacks.Add((typeof(TContract), instance));
        return this;
    }

    /// <summary>
    /// Require the pipe's owning process to have this name.
    ///
    /// Pipe names are machine-global, so any local process can create a pipe with
    /// our name.
    /// </summary>
    public IpcClientOptionsBuilder RequireServerProcessName(string processName)
    {
        _expectedProcessName = processName;
        return this;
    }

    /// <summary>
    /// Require the server to run in session 0.
    ///
    /// <b>Without this, the process name alone is not a security boundary.</b> A process
    /// in an interactive session cannot create a pipe in a service instance namespace,
    /// and session 0 is off limits to interactive logon; so this one check is what
    /// actually ties the pipe to the installed service.
    /// </summary>
    public IpcClientOptionsBuilder RequireServiceSession()
    {
        _requireServiceSession = true;
        return this;
    }

    /// <summary>
    /// Spike only: accept a server outside session 0.
    ///
    /// Useful while the server is still a console app on a developer box. Because session 0
    /// normally enforces the service boundary, relaxing it removes the strongest check;
    /// keep the Authenticode requirement if you use this.
    /// </summary>
    public IpcClientOptionsBuilder AllowConsoleHostedServerForLocalSpikeOnly()
    {
        _allowConsoleHostedServer = true;
        return this;
    }

    /// <summary>
    /// Require the server executable at <paramref name="imagePath"/> to be signed by
    /// a certificate whose subject name is <paramref name="expectedSignerSubject"/>.
    ///
    /// This does not bind the certificate itself (use a pinned certificate, or a
    /// <c>WinVerifyTrust</c> policy, for that) but it stops any binary the user copied
    /// to a convenient path from passing as our service.
    /// </summary>
    public IpcClientOptionsBuilder RequireSignedServerImage(string imagePath, string expectedSignerSubject)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(imagePath));
        if (string.IsNullOrWhiteSpace(expectedSignerSubject))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(expectedSignerSubject));

        _imagePath = imagePath;
        _signerSubject = expectedSignerSubject;
        return this;
    }

    /// <summary>
    /// Spike only: connect without verifying the server at all.
    ///
    /// Honoured solely in a Debug build, or when <c>QUABERIA_IPC_SPIKE=1</c> is set. In a
    /// release build this throws, so it cannot be the reason a shipped client talks to
    /// the wrong process.
    /// </summary>
    public IpcClientOptionsBuilder AllowUnverifiedServerForLocalSpikeOnly()
    {
        _verificationDisabled = true;
        return this;
    }

    /// <summary>
    /// Allow the server to impersonate this client while handling our calls.
    ///
    /// Off by default. Costs one extra pipe instance per connect.
    /// </summary>
    public IpcClientOptionsBuilder AllowServerImpersonation()
    {
        _allowServerImpersonation = true;
        return this;
    }

    /// <summary>How long the first connect may take before it is abandoned.</summary>
    public IpcClientOptionsBuilder WithConnectTimeout(TimeSpan timeout)
    {
        _connectTimeout = timeout;
        return this;
    }

    /// <summary>Reconnect automatically when the connection drops (default: on).</summary>
    public IpcClientOptionsBuilder WithAutoReconnect(bool enabled, TimeSpan? maxDelay = null)
    {
        _autoReconnect = enabled;
        // A null maxDelay keeps the previous ceiling rather than resetting it to the default.
        if (maxDelay is { } d) _maxReconnectDelay = d;
        return this;
    }

    /// <summary>
    /// Context remote calls are marshalled onto.
    /// Set this to the UI dispatcher when client callbacks touch UI state.
    /// </summary>
    public IpcClientOptionsBuilder WithSynchronizationContext(SynchronizationContext context)
    {
        _syncContext = context;
        return this;
    }

    /// <summary>Tweak the JSON serializer (e.g. <c>JsonStringEnumConverter</c>).</summary>
    public IpcClientOptionsBuilder ConfigureJson(Action<JsonSerializerOptions> configure)
    {
        _configureJson = configure;
        return this;
    }

    /// <summary>
    /// Build the options.
    /// </summary>
    /// <exception cref="IpcConfigurationException">
    /// The pipe name or protocol version is missing, no contract was registered, no
    /// verification was configured, or the insecure mode was requested outside a spike
    /// context.
    /// </exception>
    public IpcClientOptions Build()
    {
        if (string.IsNullOrWhiteSpace(_pipeName))
            throw new IpcConfigurationException(
                "No IPC pipe name configured on the client. Call WithPipeName(...) with " +
                "the same name the service uses, including any per-install suffix.");

        if (_protocolVersion is null)
            throw new IpcConfigurationException(
                "No IPC protocol version configured on the client. Call WithProtocolVersion(n) " +
                "so a version mismatch is reported clearly on connect instead of as a mystery " +
                "failure later.");

        if (_contracts.Count == 0)
            throw new IpcConfigurationException(
                "No IPC contracts registered on the client. Call AddContract<IMyContract>() " +
                "at least once.");

        // Only these three fields count; an image path without RequireServiceSession still fails
        // the session rule further down.
        var hasRealRequirement =
            _expectedProcessName is not null || _requireServiceSession || _imagePath is not null;

        if (!hasRealRequirement && !_verificationDisabled)
            throw new IpcConfigurationException(
                "No IPC server verification configured. Pipe names are machine-global and " +
                "any local process can create one, so without a check this client will happily " +
                "connect to a squatter and hand it whatever it sends. " +
                "Configure at least RequireServerProcessName(...) plus RequireServiceSession(), " +
                "and ideally RequireSignedServerImage(...). " +
                "For a dev-box spike only, call AllowUnverifiedServerForLocalSpikeOnly().");

        // The mixed case is refused even though it would be stricter, so a reader never has to
        // work out which mode applies.
        if (_verificationDisabled && hasRealRequirement)
            throw new IpcConfigurationException(
                "AllowUnverifiedServerForLocalSpikeOnly() was combined with real verification " +
                "requirements. Pick one, so it is obvious from the code which mode you are in.");

        if (_allowConsoleHostedServer && _requireServiceSession)
            throw new IpcConfigurationException(
                "AllowConsoleHostedServerForLocalSpikeOnly() was combined with " +
                "RequireServiceSession(). Pick one, so it is obvious from the code which mode " +
                "you are in.");

        // Any build without a session requirement must name one of the two spike escapes
        // explicitly; those escapes then face the Debug/environment check below.
        if (!_requireServiceSession && !_allowConsoleHostedServer && !_verificationDisabled)
            throw new IpcConfigurationException(
                "RequireServiceSession() is required. A process name or a signature check " +
                "alone does not bind the pipe to our service: any user can rename an executable, " +
                "and the signature is checked on the installed file, not on the running image. " +
                "Session 0 is the one check a logged-on user cannot satisfy. For a service run " +
                "as a console app on a dev box, call AllowConsoleHostedServerForLocalSpikeOnly() " +
                "instead.");

        // Spike settings are release-build poison. Refuse them outside a spike context so
        // the insecure mode cannot be the reason a shipped client connects to a squatter.
        var weakened = _verificationDisabled || _allowConsoleHostedServer;
        // This runs last, so the escapes are refused only after the rule checks above have passed.
        if (weakened && !SpikeSettingsPermitted())
        {
            throw new IpcConfigurationException(
                "A ...ForLocalSpikeOnly() setting is only honoured when the application is a " +
                "Debug build or the environment variable QUABERIA_IPC_SPIKE=1 is set (test runners). " +
                "This process is neither, so the spike setting is refused. Configure " +
                "RequireServerProcessName(...), RequireServiceSession() and RequireSignedServerImage(...) " +
                "instead.");
        }

        // The contracts and callbacks are read-only wrappers over the builder's own lists, so
        // adding to the builder after Build still changes these options.
        var options = new IpcClientOptions
        {
            PipeName = _pipeName,
            ExpectedProtocolVersion = _protocolVersion.Value,
            Contracts = _contracts.AsReadOnly(),
            ClientCallbackTargets = _callbacks.AsReadOnly(),
            AllowServerImpersonation = _allowServerImpersonation,
            ConnectTimeout = _connectTimeout,
            AutoReconnect = _autoReconnect,
            MaxReconnectDelay = _maxReconnectDelay,
            SynchronizationContext = _syncContext,
            ConfigureJson = _configureJson,
            ServerIdentity = new IpcServerIdentityRequirements
            {
                ExpectedProcessName = _expectedProcessName,
                RequireServiceSession = _requireServiceSession,
                ExpectedServerImagePath = _imagePath,
                ExpectedSignerSubject = _signerSubject,
                VerificationDisabledForSpike = _verificationDisabled
            }
        };

        return options;
    }

    private static bool SpikeSettingsPermitted()
    {
        // Explicit opt-in from a test harness or a spike host, independent of build config.
        if (Environment.GetEnvironmentVariable("QUABERIA_IPC_SPIKE") == "1")
            return true;

        // Otherwise only a Debug build of the consuming application may opt out.
        var attribute = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<DebuggableAttribute>();
        // The JIT-tracking flag on the entry assembly is what marks a Debug build; a missing entry
        // assembly or attribute counts as release.
        return attribute?.IsJITTrackingEnabled == true;
    }
}
