namespace Quaberia.Forms.Rendering;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// System icon glyphs (Segoe Fluent Icons / Segoe MDL2 Assets) and a helper to draw them.
/// </summary>
public static class GlyphFont
{
    /// <summary>System chrome (a window's minimise/maximise/close).</summary>
    public const string ChromeMinimize = "\uE921";

    public const string ChromeMaximize = "\uE922";
    public const string ChromeRestore = "\uE923";
    public const string ChromeClose = "\uE8BB";

    // Arrows and states
    public const string ChevronDown = "\uE70D";
    public const string ChevronUp = "\uE70E";
    public const string ChevronRight = "\uE76C";
    public const string ChevronLeft = "\uE76B";
    public const string CheckMark = "\uE73E";
    public const string IndeterminateMark = "\uE73C";
    public const string Info = "\uE946";
    public const string Success = "\uE930";
    public const string Warning = "\uE7BA";
    public const string Error = "\uEA39";

    // App shell
    public const string Calendar = "\uE787";

    public const string Search = "\uE721";
    public const string Settings = "\uE713";
    public const string More = "\uE712";
    public const string NavMenu = "\uE700";
    public const string Library = "\uE8F1";
    public const string Link = "\uE71B";
    public const string Switch = "\uE8AB";
    public const string Globe = "\uE774";
    public const string Recent = "\uE823";

    public const string Contact = "\uE77B";

    // Common actions
    public const string Play = "\uE768";

    public const string Stop = "\uE71A";
    public const string Save = "\uE74E";
    public const string Add = "\uE710";
    public const string OpenFile = "\uE8E5";
    public const string Copy = "\uE8C8";
    public const string Delete = "\uE74D";
    public const string Up = "\uE74A";
    public const string Down = "\uE74B";
    public const string Help = "\uE897";
    public const string BulletedList = "\uE8FD";
    /// <summary>
    /// Code points are the same in both icon fonts, so the constants above work whichever family
    /// Detect picks.
    /// </summary>
    private static string? _familyName;
    /// <summary>
    /// Cached fonts are kept for the life of the process and never disposed.
    /// </summary>
    private static readonly Dictionary<int, Font> Cache = new();

    /// <summary>The glyph family available on the OS: Segoe Fluent Icons if it is installed, else
    /// Segoe MDL2 Assets. Detected once and cached.</summary>
    public static string FamilyName => _familyName ??= Detect();

    private static string Detect()
    {
        try
        {
            using var installed = new InstalledFontCollection();
            foreach (FontFamily family in installed.Families)
            {
                if (string.Equals(family.Name, "Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase))
                {
                    return "Segoe Fluent Icons";
                }
            }
        }
        catch
        {
            // Enumerating the installed fonts can fail where there are no valid fonts; fall back
            // without blocking rendering.
        }

        // Chosen without checking it is installed; it is also the result when enumeration throws.
        return "Segoe MDL2 Assets";
    }

    /// <summary>
    /// Off Windows neither icon font is installed and their private-use code points draw as empty
    /// boxes; the glyphs the controls draw get a plain Unicode sign instead, in the font that
    /// stands in for the family.
    /// </summary>
    private static readonly Dictionary<string, string> PlainSigns = new()
    {
        [ChevronDown] = "\u25BE", [ChevronUp] = "\u25B4", [ChevronRight] = "\u203A", [ChevronLeft] = "\u2039",
        [CheckMark] = "\u2713", [IndeterminateMark] = "\u2013", [Info] = "\u2139", [Success] = "\u2714",
        [Warning] = "\u26A0", [Error] = "\u2716", [ChromeClose] = "\u2715", [ChromeMinimize] = "\u2013",
        [ChromeMaximize] = "\u25A1", [ChromeRestore] = "\u2750", [Calendar] = "\u25A6",
    };

    private static bool? _installed;

    /// <summary><paramref name="glyph"/> as it can be drawn here: itself where the icon font is
    /// installed, else its plain sign (when it has one).</summary>
    public static string Text(string glyph)
    {
        _installed ??= IsInstalled(FamilyName);
        return _installed.Value || !PlainSigns.TryGetValue(glyph, out string? sign) ? glyph : sign;
    }

    private static bool IsInstalled(string familyName)
    {
        try
        {
            using var installed = new InstalledFontCollection();
            foreach (FontFamily family in installed.Families)
            {
                if (string.Equals(family.Name, familyName, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch
        {
            // Unknown: the glyphs are drawn as they are.
            return true;
        }
        return false;
    }

    /// <summary>The glyph font at <paramref name="sizePt"/> points. Cached by size: a glyph is
    /// drawn on every paint and recreating the Font would be costly.</summary>
    public static Font Get(float sizePt)
    {
        // Keyed to hundredths of a point: 10.004 and 10.001 share a key, while 10.5 and 10 do not.
        int key = (int)Math.Round(sizePt * 100f);
        if (!Cache.TryGetValue(key, out Font? font))
        {
            // Created with the size as given, so the first request within a key decides that key's
            // exact size.
            font = new Font(FamilyName, sizePt);
            Cache.Add(key, font);
        }

        return font;
    }

    /// <summary>Draws <paramref name="glyph"/> (a single character, e.g. a constant of this
    /// class) centred in <paramref name="bounds"/>.</summary>
    public static void Draw(Graphics g, string glyph, float sizePt, Rectangle bounds, Color color)
    {
        TextRenderer.DrawText(
            g,
            Text(glyph),
            Get(sizePt),
            bounds,
            color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
