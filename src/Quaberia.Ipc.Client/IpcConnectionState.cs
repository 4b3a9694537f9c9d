namespace Quaberia.Ipc.Client;

/// <summary>Where an <see cref="IpcConnection"/> stands, reported through its StateChanged event.</summary>
public enum IpcConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Faulted
}

/// <summary>
/// The server failed identity verification.
///
/// Deliberately <b>not</b> an <see cref="OperationCanceledException"/> or a generic
/// error: a caller must be able to tell "nobody answered" apart from "somebody
/// answered, and it was not us".
/// </summary>
public sealed class IpcServerVerificationException : Exception
{
    /// <summary>
    /// Thrown for refused identity and for unanswered handshakes; the reconnect loop treats it as
    /// final and does not retry.
    /// </summary>
    public IpcServerVerificationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Client and server disagree on the protocol version.
/// </summary>
public sealed class IpcProtocolMismatchException : Exception
{
    /// <summary>
    /// The client's configured version, compared against the version the server reports in Actual.
    /// </summary>
    public int Expected { get; }

    public int Actual { get; }

    public IpcProtocolMismatchException(int expected, int actual)
        : base($"The client speaks IPC protocol v{expected} but the server speaks v{actual}.")
    {
        Expected = expected;
        Actual = actual;
    }
}
