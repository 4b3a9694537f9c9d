using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Quaberia.Ipc;

/// <summary>
/// The caller's identity on the channel, built once per connection.
/// </summary>
public sealed class IpcCallContext
{
    /// <summary>
    /// Set only by Initialise; while null, RunAsCaller refuses with InvalidOperationException.
    /// </summary>
    NamedPipeServerStream? _pipe;

    /// <summary>
    /// Off Windows: the caller's user id from the kernel's peer credentials, which stands in for the SID.
    /// </summary>
    uint? _callerUnixUserId;

    /// <summary>
    /// The caller's account name, or <c>&lt;unknown&gt;</c> when the platform cannot say.
    /// For operator audit lines only; not a trust decision.
    /// </summary>
    public string CallerUserName { get; private set; } = "<unknown>";

    /// <summary>
    /// The caller's security identifier. <c>null</c> when the platform could not produce one.
    /// </summary>
    public SecurityIdentifier? CallerSid { get; private set; }

    /// <summary>
    /// The SIDs of the groups the caller carries. Empty when the platform could not produce them.
    /// </summary>
    public IReadOnlyCollection<SecurityIdentifier> CallerGroupSids { get; private set; } =
        new HashSet<SecurityIdentifier>();

    /// <summary>
    /// The client's impersonation level as the server observed it.
    /// </summary>
    public TokenImpersonationLevel CallerImpersonationLevel { get; private set; }
        = TokenImpersonationLevel.None;

    /// <summary>
    /// Whether the channel carried an identity at all.
    /// </summary>
    public bool IsAuthenticated => CallerSid is not null || _callerUnixUserId is not null;

    /// <summary>
    /// Whether the caller is a member of the well-known group named by <paramref name="type"/> — e.g.
    /// <see cref="WellKnownSidType.BuiltinAdministratorsSid"/> or <see cref="WellKnownSidType.WorldSid"/>.
    /// Decided against <see cref="CallerGroupSids"/>. Compares SIDs, never names — locale- and host-proof.
    /// Only meaningful when <see cref="IsAuthenticated"/> is <c>true</c>.
    /// </summary>
    public bool IsInWellKnownGroup(WellKnownSidType type)
    {
        // Built from the type alone with no domain SID, so domain-relative types that need one
        // throw here instead of yielding false.
        SecurityIdentifier target = new(type, null);
        return CallerGroupSids.Any(sid => sid == target);
    }

    /// <summary>
    /// Whether the caller is a member of the named Windows group. Resolves
    /// <paramref name="groupName"/> to its SID locally, then checks <see cref="CallerGroupSids"/> — so
    /// membership is decided by SID, with the same evidence and the same limits as
    /// <see cref="IsInWellKnownGroup"/>. A name that cannot be resolved on this host (a typo, or a group
    /// defined elsewhere) yields <c>false</c>. Only meaningful when
    /// <see cref="IsAuthenticated"/> is <c>true</c>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool IsInGroup(string groupName)
    {
        // Null, empty and whitespace names are refused outright rather than answered false, so a
        // blank setting surfaces as an error.
        if (string.IsNullOrWhiteSpace(groupName))
            throw new ArgumentException(
                "Value cannot be null or whitespace.", nameof(groupName));

        // Only a name the host cannot map yields false; other translation failures still propagate
        // to the caller.
        try
        {
            SecurityIdentifier target =
                (SecurityIdentifier)new NTAccount(groupName)
                    .Translate(typeof(SecurityIdentifier))!;
            // SID equality is by value, so this holds whatever set type Initialise supplied; an
            // empty set always gives false.
            return CallerGroupSids.Contains(target);
        }
        catch (IdentityNotMappedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> in the caller's identity by impersonating the connected
    /// client through the pipe that carries its calls.
    /// </summary>
    /// <remarks>
    /// A connection whose <see cref="CallerImpersonationLevel"/> is below
    /// <see cref="TokenImpersonationLevel.Impersonation"/> is refused with an exception.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public T RunAsCaller<T>(Func<T> work)
    {
        if (work is null)
            throw new ArgumentNullException(nameof(work));
        // Checked before the level test, so a dropped connection reports as gone even when the
        // level was also too low.
        if (_pipe is null || !_pipe.IsConnected)
            throw new InvalidOperationException(
                "Cannot impersonate: the connection is gone.");

        // The enum orders None, Anonymous, Identification, Impersonation, Delegation, so both
        // Impersonation and Delegation pass this test.
        if (CallerImpersonationLevel < TokenImpersonationLevel.Impersonation)
            throw new InvalidOperationException(
                $"Cannot impersonate: the client connected at {CallerImpersonationLevel} level. " +
                "The client must call IpcClientOptionsBuilder.AllowServerImpersonation().");

        // RunAsClient takes a void delegate, so the value is carried out through this captured
        // local; it stays default only if work throws, and then the exception propagates.
        T result = default!;
        _pipe.RunAsClient(new PipeStreamImpersonationWorker(() => { result = work(); }));
        return result;
    }

    /// <summary>Void counterpart of <see cref="RunAsCaller{T}(Func{T})"/>.</summary>
    [SupportedOSPlatform("windows")]
    public void RunAsCaller(Action work)
    {
        if (work is null)
            throw new ArgumentNullException(nameof(work));

        // Routes through the generic overload so the null, connection and level checks live in one
        // place.
        RunAsCaller<bool>(() => { work(); return true; });
    }

    /// <summary>
    /// Fills every identity field at once, once per connection; until then the context
    /// reports unauthenticated with no groups.
    /// </summary>
    internal void Initialise(
        NamedPipeServerStream pipe,
        string callerUserName,
        SecurityIdentifier? callerSid,
        IReadOnlyCollection<SecurityIdentifier> callerGroupSids,
        TokenImpersonationLevel callerImpersonationLevel,
        uint? callerUnixUserId = null)
    {
        _pipe = pipe;
        CallerUserName = callerUserName;
        CallerSid = callerSid;
        CallerGroupSids = callerGroupSids;
        CallerImpersonationLevel = callerImpersonationLevel;
        _callerUnixUserId = callerUnixUserId;
    }
}
