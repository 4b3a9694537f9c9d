using System.Runtime.InteropServices;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Native;

/// <summary>
/// Chrome for popups the controls do not create themselves (a property grid's drop-down lists and
/// editors): small rounded corners and the Explorer theme of the current mode.
/// </summary>
internal static class PopupChrome
{
    private const int GWL_STYLE = -16;
    private const long WS_POPUP = 0x80000000L;

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    // Held in a field so the delegate outlives each native enumeration.
    private static readonly EnumWindowsProc ApplyToWindow = (hwnd, _) =>
    {
        if (IsWindowVisible(hwnd) && (GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64() & WS_POPUP) != 0)
        {
            Dwm.SetCornerPreference(hwnd, DwmWindowCornerPreference.RoundSmall);
            UxTheme.SetExplorerTheme(hwnd, QuaberiaTheme.IsDark);
        }
        return true;
    };

    /// <summary>Applies the chrome to every visible popup window of the calling thread. Off Windows
    /// popups keep the toolkit's own frame.</summary>
    public static void ApplyToThreadPopups()
    {
        if (!Platform.IsWindows) return;
        EnumThreadWindows(GetCurrentThreadId(), ApplyToWindow, IntPtr.Zero);
    }

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
