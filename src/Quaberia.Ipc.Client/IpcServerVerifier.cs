using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Quaberia.Ipc.Client;

/// <summary>
/// Verifies that the process on the far end of a connected named pipe is the service
/// we expect, before any of our traffic reaches it.
///
/// <para>
/// The order is the whole point. <c>GetNamedPipeServerProcessId</c> needs a realised
/// handle, so the pipe must already be connected; what must <b>not</b> happen first is
/// a read or a write. Ownership is checked, the installed service executable is checked
/// against a pinned path and signer, and only then does the caller get to talk to it.
/// </para>
/// </summary>
internal static class IpcServerVerifier
{
    public static void Verify(
        NamedPipeClientStream pipe,
        IpcServerIdentityRequirements requirements,
        ILogger logger)
    {
        if (requirements.VerificationDisabledForSpike)
            return; // Spike setting; IpcConnection logs the relaxation.

        // This needs a pipe that is already connected, and it runs before any read or write, so a
        // squatter sees no traffic.
        if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid))
        {
            throw new IpcServerVerificationException(
                "Could not determine the server process behind the pipe, so its identity " +
                "cannot be verified. Refusing to continue.");
        }

        Process process;
        try
        {
            // The PID can be reused between the lookup and this call; the name and session checks
            // below apply to whatever process holds that PID now.
            process = Process.GetProcessById((int)serverPid);
        }
        catch (ArgumentException)
        {
            // An ArgumentException here means the PID has no live process; that is reported as a
            // verification failure rather than as a retryable error.
            throw new IpcServerVerificationException(
                $"The server process (PID {serverPid}) no longer exists. Refusing to continue.");
        }

        using (process)
        {
            // Process.ProcessName has no extension, so the configured name must leave out ".exe".
            var processName = NativeMethods.ProcessName(process);
            if (requirements.ExpectedProcessName is { } expectedName &&
                !string.Equals(processName, expectedName, StringComparison.OrdinalIgnoreCase))
            {
                throw new IpcServerVerificationException(
                    $"The pipe is owned by '{processName}' (PID {serverPid}) but " +
                    $"'{expectedName}' was expected. This may be an attempt to impersonate the service.");
            }

            var sessionId = NativeMethods.SessionId(process);
            if (requirements.RequireServiceSession && sessionId != 0)
            {
                // The boundary that holds. See RequireServiceSession: everything else on
                // this object is about naming; this is about where the process is allowed
                // to be at all.
                throw new IpcServerVerificationException(
                    $"The pipe is owned by a process in session {sessionId}, but the " +
                    "service must run in session 0. A server in an interactive session is not our service.");
            }

            // The signature below vouches for the configured file, so the pipe's owner must be
            // running that file.
            if (requirements.ExpectedServerImagePath is { } expectedPath && requirements.ExpectedSignerSubject is not null)
            {
                var imagePath = NativeMethods.ImagePath(process);
                if (!string.Equals(imagePath, Path.GetFullPath(expectedPath), NativeMethods.PathComparison))
                {
                    throw new IpcServerVerificationException(
                        $"The pipe is owned by '{imagePath ?? processName}' (PID {serverPid}), not by the " +
                        $"service executable '{expectedPath}'. Refusing to continue.");
                }
            }

            logger.LogDebug(
                "IPC server verified: {ProcessName} PID {Pid} session {Session}.",
                processName, serverPid, sessionId);
        }

        // The signature check reads the configured file path, which the pipe's owner was checked
        // above to be running; it runs even when the name and session checks were skipped.
        VerifySignature(requirements, logger);
    }

    private static void VerifySignature(
        IpcServerIdentityRequirements requirements,
        ILogger logger)
    {
        // The signature is checked only when both the path and the subject are set; one without
        // the other is ignored.
        if (requirements.ExpectedServerImagePath is null ||
            requirements.ExpectedSignerSubject is null)
        {
            return;
        }

        // The configured value is the contract: the service is installed at a fixed path, the
        // pipe's owner runs from it (checked above), and that path's signature is verifiable.
        var expectedPath = requirements.ExpectedServerImagePath;
        if (!File.Exists(expectedPath))
        {
            throw new IpcServerVerificationException(
                $"The configured service executable '{expectedPath}' does not exist, so its " +
                "signature cannot be checked. Refusing to continue.");
        }

        using var stream = new FileStream(expectedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file stays open with read-only sharing during the check, so it cannot be replaced
        // while Authenticode verifies it.
        var failure = NativeMethods.VerifyAuthenticode(expectedPath, stream.SafeFileHandle);
        if (failure is not null)
        {
            throw new IpcServerVerificationException(
                $"The service executable '{expectedPath}' failed Authenticode verification: " +
                $"{failure}. Refusing to continue.");
        }

        // Authenticode only proves the file is signed by <b>a</b> certificate. Checking
        // the subject pins it to ours rather than whichever CA the user trusts most.
        using var signed = X509Certificate.CreateFromSignedFile(expectedPath);
        using var signer = new X509Certificate2(signed);
        // SimpleName gives the certificate's CN (or equivalent), which is compared exactly, case
        // included.
        var subject = signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (!string.Equals(subject, requirements.ExpectedSignerSubject, StringComparison.Ordinal))
        {
            throw new IpcServerVerificationException(
                $"The service executable is signed by '{subject}', which does not match the expected " +
                $"signer '{requirements.ExpectedSignerSubject}'.");
        }

        logger.LogDebug(
            "IPC server image signature verified: {Subject}.", subject);
    }
}
