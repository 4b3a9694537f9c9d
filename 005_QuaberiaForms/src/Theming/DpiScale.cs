namespace Quaberia.Forms.Theming;

using System;
using System.Windows.Forms;

/// <summary>
/// Escala valores pensados a 96 DPI (100% Windows) para el monitor en el que vive el control.
/// Toda dimensión visual de Quaberia se diseña a 96 DPI y pasa por aquí antes de pintarse o caer
/// al layout nativo, para que el look sea idéntico en un monitor 1080p 100% y en un 4K 200%.
/// </summary>
public static class DpiScale
{
    /// <summary>
    /// Rounds to the nearest pixel rather than truncating: at 144 DPI, 5 px becomes 7.5 and rounds
    /// to 8, not 7.
    /// </summary>
    public static int Scale(Control control, int px) =>
        (int)Math.Round(px * control.DeviceDpi / 96.0);

    /// <summary>
    /// Unrounded variant for pen widths and sub-pixel geometry; 1 px at 120 DPI gives 1.25.
    /// </summary>
    public static float ScaleF(Control control, float px) =>
        (float)(px * control.DeviceDpi / 96.0);
}
