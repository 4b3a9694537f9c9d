using System.Runtime.InteropServices;

namespace Quaberia.Forms.Native;

/// <summary>
/// P/Invoke for uxtheme.dll: the dark or light Explorer theme of native parts (scroll bars, list
/// popups, menus). Off Windows there is no visual style to set; the controls keep the colours they
/// paint with.
/// </summary>
internal static class UxTheme
{
    private const int GWL_STYLE = -16;
    private const long WS_HSCROLL = 0x00100000;
    private const long WS_VSCROLL = 0x00200000;

    /// <summary>SetPreferredAppMode's values: 2 forces dark, 3 forces light.</summary>
    private const int ForceDark = 2;
    private const int ForceLight = 3;

    public static void SetExplorerTheme(IntPtr hwnd, bool dark) => SetTheme(hwnd, dark, "Explorer");

    public static void SetComboBoxTheme(IntPtr hwnd, bool dark) => SetTheme(hwnd, dark, "CFD");

    private static void SetTheme(IntPtr hwnd, bool dark, string subAppName)
    {
        if (!Platform.IsWindows || hwnd == IntPtr.Zero) return;
        try
        {
            SetWindowTheme(hwnd, dark ? "DarkMode_" + subAppName : subAppName, null);
        }
        catch (EntryPointNotFoundException)
        {
            // Themes are a nicety: an older uxtheme leaves the stock look.
        }
    }

    /// <summary>The scroll-bar style bits of a window; 0 off Windows.</summary>
    public static long GetScrollStyles(IntPtr hwnd) =>
        Platform.IsWindows ? GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64() & (WS_HSCROLL | WS_VSCROLL) : 0;

    /// <summary>
    /// Re-applies the theme when the window's scroll bars came or went since <paramref name="cache"/>
    /// was taken: a new scroll bar is created with the stock theme.
    /// </summary>
    public static void RefreshScrollBarTheme(IntPtr hwnd, bool dark, ref long cache, string subAppName)
    {
        long styles = GetScrollStyles(hwnd);
        if (styles == cache) return;
        cache = styles;
        SetTheme(hwnd, dark, subAppName);
    }

    /// <summary>The process-wide dark or light preference for native menus and popups.</summary>
    public static void ApplyDarkModePreference(bool dark)
    {
        if (!Platform.IsWindows) return;
        try
        {
            SetPreferredAppMode(dark ? ForceDark : ForceLight);
            FlushMenuThemes();
        }
        catch (EntryPointNotFoundException)
        {
            // Before Windows 10 1903 the ordinals do not exist: menus keep the stock look.
        }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string? subIdList);

    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);

    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
}
