/*
 * Creates the server end of a duplex, byte-mode, asynchronous, write-through named pipe, with the
 * given ACL applied at creation.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;

namespace Quaberia.Ipc.Server;

[SupportedOSPlatform("windows")]
internal static class NamedPipeServerFactory
{
    private const int BufferSize = 64 * 1024;

    public static NamedPipeServerStream Create(
        string pipeName,
        int maxInstances,
        PipeSecurity security,
        bool isFirstInstance)
    {
        PipeOptions options = PipeOptions.WriteThrough | PipeOptions.Asynchronous;
        if (isFirstInstance)
        {
            // Only the first instance asks for this, so its creation fails if any pipe of that
            // name already exists.
            options |= PipeOptions.FirstPipeInstance;
        }

        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxInstances,
            PipeTransmissionMode.Byte,
            options,
            BufferSize,
            BufferSize,
            security,
            HandleInheritability.None);
    }
}
