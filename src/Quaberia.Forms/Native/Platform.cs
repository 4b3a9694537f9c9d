using System.Runtime.InteropServices;

namespace Quaberia.Forms.Native;

/// <summary>
/// Whether the Win32 libraries (user32, uxtheme, dwmapi) are there. Off Windows (Mono) each
/// wrapper takes its plain fallback instead of calling them.
/// </summary>
internal static class Platform
{
    public static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
