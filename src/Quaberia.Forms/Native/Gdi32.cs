using System.Runtime.InteropServices;

namespace Quaberia.Forms.Native;

/// <summary>P/Invoke for gdi32.dll.</summary>
internal static class Gdi32
{
    /// <summary>Deletes a GDI object such as a region.</summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);
}
