namespace Quaberia.Forms.Native;

/// <summary>DWMWA_WINDOW_CORNER_PREFERENCE values (Windows 11).</summary>
public enum DwmWindowCornerPreference
{
    Default = 0,
    DoNotRound = 1,
    Round = 2,
    RoundSmall = 3,
}
