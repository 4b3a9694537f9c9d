using System;

namespace Quaberia.Ipc;

/// <summary>
/// Thrown when the IPC configuration cannot be satisfied.
/// </summary>
public sealed class IpcConfigurationException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public IpcConfigurationException(string message)
        : base(message)
    {
    }
}
