namespace Quaberia.Forms.Native;

/// <summary>Window message ids the controls handle themselves.</summary>
internal static class WindowMessages
{
    public const int WM_PAINT = 0x000F;
    public const int WM_ERASEBKGND = 0x0014;
    public const int WM_NCHITTEST = 0x0084;
}
