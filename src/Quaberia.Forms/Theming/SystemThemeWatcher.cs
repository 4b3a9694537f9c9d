namespace Quaberia.Forms.Theming;

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Watches for changes of the Windows theme (light/dark/high contrast/accent) with a hidden
/// message window (WM_SETTINGCHANGE and WM_DWMCOLORIZATIONCOLORCHANGED).
/// </summary>
internal sealed class SystemThemeWatcher : NativeWindow
{
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;

    /// <summary>
    /// One watcher per process; Start returns early once it exists, so repeated calls never create
    /// a second hidden window.
    /// </summary>
    private static SystemThemeWatcher? _instance;

    /// <summary>Idempotent: starts the watcher if it does not exist yet.</summary>
    public static void Start()
    {
        if (_instance is not null)
        {
            return;
        }

        _instance = new SystemThemeWatcher();
        // The window is never shown; it exists only so the process receives broadcast setting
        // messages.
        _instance.CreateHandle(new CreateParams()); // hidden message window: no visible owner.
    }

    /// <summary>AppsUseLightTheme from HKCU. Falls back to light if the value is missing or cannot be read.</summary>
    public static bool SystemUsesLightTheme()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-DWORD value yields null, which is not equal to 0, so both
            // read as light; only an explicit 0 means dark.
            return (key?.GetValue("AppsUseLightTheme") as int?) != 0;
        }
        catch
        {
            return true; // light is the Windows default: assuming it is the right fail-safe.
        }
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_SETTINGCHANGE:
                // lParam points to the area that changed. Only "ImmersiveColorSet" fires: the rest
                // of the settings-change noise, which does not change the theme, is ignored.
                if (string.Equals(
                        m.LParam != IntPtr.Zero ? Marshal.PtrToStringUni(m.LParam) : null,
                        "ImmersiveColorSet",
                        StringComparison.OrdinalIgnoreCase))
                {
                    QuaberiaTheme.HandleSystemChange();
                }
                break;

            // Accent changes arrive here without an area string, so this always forwards;
            // HandleSystemChange decides whether anything reacts.
            case WM_DWMCOLORIZATIONCOLORCHANGED:
                QuaberiaTheme.HandleSystemChange();
                break;
        }

        // Always passes the message on, including the ones handled above, so default processing
        // still runs.
        base.WndProc(ref m);
    }
}
