using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Quaberia.Ipc.Client;

/// <summary>
/// The platform calls the server verifier makes. Windows answers through kernel32 and wintrust;
/// elsewhere the pipe is a Unix domain socket and the kernel's peer credentials name the server.
/// </summary>
internal static class NativeMethods
{
    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Kernel32GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>The id of the process that owns the server end of a connected pipe.</summary>
    public static bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId)
    {
        if (IsWindows)
            return Kernel32GetNamedPipeServerProcessId(pipe, out serverProcessId);

        bool known = UnixPeerCredentials.TryGet(pipe, out int pid, out _);
        serverProcessId = (uint)pid;
        return known;
    }

    [DllImport("libc")]
    private static extern int getsid(int pid);

    /// <summary>
    /// The session the process runs in. Off Windows this is its POSIX session id, never 0 for a
    /// user process, so a session-0 requirement fails there instead of passing (Mono reports 0 for
    /// every process).
    /// </summary>
    public static int SessionId(Process process) =>
        IsWindows ? process.SessionId : getsid(process.Id);

    /// <summary>
    /// The process's name. Mono reports another user's process by the first word of its command
    /// line, path included, so off Windows only its last part is the name.
    /// </summary>
    public static string ProcessName(Process process) =>
        IsWindows ? process.ProcessName : Path.GetFileName(process.ProcessName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

    /// <summary>How two file paths compare: ignoring case on Windows only.</summary>
    public static StringComparison PathComparison => IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The full path of the executable the process runs, or <c>null</c> when it cannot be read.
    /// Windows answers with the limited query right a service grants; elsewhere /proc names it.
    /// </summary>
    public static string? ImagePath(Process process)
    {
        if (!IsWindows)
        {
            var buffer = new byte[4096];
            long length = (long)readlink($"/proc/{process.Id}/exe", buffer, (IntPtr)buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        IntPtr handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, process.Id);
        if (handle == IntPtr.Zero)
            return null;
        try
        {
            var name = new StringBuilder(32768);
            int size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int StructSize;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public int StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public string? UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Checks the Authenticode signature of the open file; <c>null</c> when it is valid, otherwise
    /// the reason. There is no Authenticode off Windows, so there the answer is always a failure.
    /// </summary>
    public static string? VerifyAuthenticode(string path, SafeFileHandle file)
    {
        if (!IsWindows)
            return "Authenticode signatures cannot be verified on this platform";

        var fileInfo = new WinTrustFileInfo
        {
            StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo)),
            FilePath = path,
            File = file.DangerousGetHandle()
        };
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(fileInfo.StructSize);
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                StructSize = Marshal.SizeOf(typeof(WinTrustData)),
                UiChoice = 2,            // WTD_UI_NONE
                RevocationChecks = 1,    // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,         // WTD_CHOICE_FILE
                FileInfo = fileInfoPtr,
                StateAction = 1,         // WTD_STATEACTION_VERIFY
                ProviderFlags = 0x80     // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.StateAction = 2;        // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0 ? null : $"WinVerifyTrust returned 0x{result:X8}";
        }
        finally
        {
            Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
