using System;
using System.Runtime.InteropServices;

namespace Quaberia.Ipc;

/// <summary>
/// Off Windows a named pipe is a Unix domain socket, and the kernel records the process on the
/// other end (SO_PEERCRED). That stands in for what Windows answers about a pipe's client and
/// server: the caller's account on the server side, the server's process id on the client side.
/// </summary>
internal static class UnixPeerCredentials
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [StructLayout(LayoutKind.Sequential)]
    private struct UCred
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int optionName, out UCred value, ref int length);

    [DllImport("libc")]
    private static extern IntPtr getpwuid(uint uid);

    /// <summary>The peer's process id and user id, or <c>false</c> when the handle is no socket.</summary>
    public static bool TryGet(SafeHandle socket, out int pid, out uint uid)
    {
        pid = 0;
        uid = 0;
        bool added = false;
        socket.DangerousAddRef(ref added);
        try
        {
            int length = Marshal.SizeOf(typeof(UCred));
            if (getsockopt((int)socket.DangerousGetHandle(), SolSocket, SoPeerCred, out UCred cred, ref length) != 0)
                return false;
            pid = cred.Pid;
            uid = cred.Uid;
            return true;
        }
        finally
        {
            if (added) socket.DangerousRelease();
        }
    }

    /// <summary>The account name of <paramref name="uid"/>, or the number when the user database has none.</summary>
    public static string UserName(uint uid)
    {
        IntPtr entry = getpwuid(uid);
        // pw_name is the first field of struct passwd.
        return entry == IntPtr.Zero
            ? uid.ToString()
            : Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(entry)) ?? uid.ToString();
    }
}
