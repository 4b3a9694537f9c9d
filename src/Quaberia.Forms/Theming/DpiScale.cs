namespace Quaberia.Forms.Theming;

using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>
/// Scales values designed at 96 DPI (100% in Windows) to the monitor the control lives on.
/// Every visual dimension of Quaberia is designed at 96 DPI and passes through here before it is
/// painted or handed to the native layout, so the look is the same on a 1080p monitor at 100% and
/// on a 4K one at 200%.
/// </summary>
public static class DpiScale
{
    /// <summary>
    /// Rounds to the nearest pixel rather than truncating: at 144 DPI, 5 px becomes 7.5 and rounds
    /// to 8, not 7.
    /// </summary>
    public static int Scale(Control control, int px) =>
        (int)Math.Round(px * DeviceDpi(control) / 96.0);

    /// <summary>
    /// Unrounded variant for pen widths and sub-pixel geometry; 1 px at 120 DPI gives 1.25.
    /// </summary>
    public static float ScaleF(Control control, float px) =>
        (float)(px * DeviceDpi(control) / 96.0);

    /// <summary>
    /// Mono's System.Windows.Forms has no Control.DeviceDpi (touching it throws
    /// MissingMethodException); there the screen's DPI as a Graphics reports it stands in.
    /// </summary>
    private static readonly bool HasDeviceDpi = typeof(Control).GetProperty("DeviceDpi") is not null;

    private static int? _screenDpi;

    private static int DeviceDpi(Control control) => HasDeviceDpi ? ControlDeviceDpi(control) : _screenDpi ??= ScreenDpi();

    // Kept apart so the runtime resolves Control.DeviceDpi only where it exists.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ControlDeviceDpi(Control control) => control.DeviceDpi;

    private static int ScreenDpi()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? (int)Math.Round(g.DpiX) : 96;
        }
        catch (Exception)
        {
            return 96;
        }
    }
}
