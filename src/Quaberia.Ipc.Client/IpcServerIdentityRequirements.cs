namespace Quaberia.Ipc.Client;

/// <summary>
/// What the server on the other end of the pipe must prove about itself before the
/// client sends it anything.
///
/// <para>
/// A named pipe name is not a secret and not an identity: any local process can create
/// a pipe with our name, so connecting and trusting it blindly hands arbitrary data to
/// whatever won the race. These requirements close that off.
/// At least one must be set; <see cref="IpcClientOptionsBuilder.Build"/> refuses to
/// build a connection that has none, because "unverified by accident" is the failure
/// mode this type exists to prevent.
/// </para>
///
/// <para>
/// Verification happens <b>before</b> any message is exchanged on the pipe. A process
/// that grabbed the pipe name must not get to see a single byte of our protocol.
/// </para>
/// </summary>
public sealed class IpcServerIdentityRequirements
{
    /// <summary>
    /// Executable name (without extension, case-insensitive) the pipe's owning process
    /// must have.
    ///
    /// This is a belt, not the whole answer: a process can be <i>named</i> anything.
    /// </summary>
    public string? ExpectedProcessName { get; init; }

    /// <summary>
    /// Full path of the installed service executable whose signature is checked.
    ///
    /// The file at this path can be replaced, so combine with
    /// <see cref="ExpectedSignerSubject"/>.
    /// </summary>
    public string? ExpectedServerImagePath { get; init; }

    /// <summary>
    /// Subject name of the certificate that must have signed
    /// <see cref="ExpectedServerImagePath"/>.
    ///
    /// Anything else written to that path is an unsigned stranger, and Authenticode
    /// will say so.
    /// </summary>
    public string? ExpectedSignerSubject { get; init; }

    /// <summary>
    /// Require the server to run in Session 0.
    ///
    /// <b>This is the line that actually defends the boundary.</b> Process names mislead
    /// and image paths can be rewritten, but a process in an interactive session cannot
    /// create a pipe in a service instance namespace at all, and Session 0 is off-limits
    /// to interactive logon. Without it a local attacker in their own session can stand
    /// up a lookalike, satisfy every other check, and have their responses and progress
    /// delivered into the UI as if they came from us.
    ///
    /// The only reason to turn it off is a console-hosted server on a developer box,
    /// and even then Authenticode still has to hold.
    /// </summary>
    public bool RequireServiceSession { get; init; }

    /// <summary>
    /// Spike only: accept an otherwise-unverified server.
    ///
    /// Set through <see cref="IpcClientOptionsBuilder.AllowUnverifiedServerForLocalSpikeOnly"/>.
    /// It exists so a spike can exercise the pipe before signing is wired up; it must
    /// never ship, and the name is long enough that it is hard to leave in by accident.
    /// </summary>
    public bool VerificationDisabledForSpike { get; init; }
}
