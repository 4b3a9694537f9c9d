/*
 * Builds fixed colour sets for dark, light and high-contrast rendering. CreateDark and CreateLight
 * take one accent and derive two further accent shades from it through AdjustLightness, which
 * converts RGB to HSL, shifts and clamps the lightness, then converts back; every other role in
 * those two sets is a constant. CreateHighContrast takes no accent and maps every role to a
 * SystemColors value. All properties are init-only, so a palette cannot change after it is built,
 * and a theme change means building a new one.
 */
namespace Quaberia.Forms.Theming;

using System;
using System.Drawing;

/// <summary>The resolved Quaberia.Forms palette: surface neutrals, text, strokes and states. Derived from the theme and the accent.</summary>
public sealed class QuaberiaPalette
{
    public bool IsDark { get; init; }
    public bool IsHighContrast { get; init; }

    // Accent: for highlights only, never as a page fill.
    public Color AccentDefault { get; init; }
    public Color AccentSecondary { get; init; }
    public Color AccentTertiary { get; init; }
    public Color TextOnAccent { get; init; }

    // Neutral surfaces: a cool bluish grey (neither brown nor a pure neutral); in dark nearly black
    // without touching pure black; in light, cool glass.
    public Color BackgroundBase { get; init; }
    public Color BackgroundLayer { get; init; }
    public Color BackgroundLayerAlt { get; init; }
    public Color StrokeDefault { get; init; }
    public Color StrokeSubtle { get; init; }

    public Color TextPrimary { get; init; }
    public Color TextSecondary { get; init; }
    public Color TextDisabled { get; init; }

    public Color FillHover { get; init; }
    public Color FillPressed { get; init; }

    // Semantic states, INDEPENDENT of the accent. Each set is chosen to contrast with its own
    // surface (dark / light / high contrast), not with one fixed version.
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Error { get; init; }

    public Color Info { get; init; }

    /// <summary>
    /// Dark accents step darker: -0.07 and -0.14 lower HSL lightness by 7 and 14 points, clamped at
    /// 0. TextOnAccent reuses the BackgroundBase colour. Hover and pressed fills are translucent
    /// white, with alpha 15 and 8.
    /// </summary>
    public static QuaberiaPalette CreateDark(Color accent) => new()
    {
        IsDark = true,
        AccentDefault = accent,
        AccentSecondary = AdjustLightness(accent, -0.07f),
        AccentTertiary = AdjustLightness(accent, -0.14f),
        TextOnAccent = Color.FromArgb(0x0A, 0x0E, 0x12),
        BackgroundBase = Color.FromArgb(0x0A, 0x0E, 0x12),
        BackgroundLayer = Color.FromArgb(0x14, 0x1A, 0x21),
        BackgroundLayerAlt = Color.FromArgb(0x1B, 0x23, 0x2C),
        StrokeDefault = Color.FromArgb(0x22, 0x2B, 0x35),
        StrokeSubtle = Color.FromArgb(0x1A, 0x21, 0x29),
        TextPrimary = Color.FromArgb(0xF4, 0xF7, 0xFA),
        TextSecondary = Color.FromArgb(0x9A, 0xA7, 0xB4),
        TextDisabled = Color.FromArgb(0x55, 0x60, 0x6B),
        FillHover = Color.FromArgb(15, 255, 255, 255),
        FillPressed = Color.FromArgb(8, 255, 255, 255),
        Success = Color.FromArgb(0x4C, 0xC3, 0x8A),
        Warning = Color.FromArgb(0xE2, 0xB5, 0x3E),
        Error = Color.FromArgb(0xE5, 0x48, 0x4D),
        Info = Color.FromArgb(0x4E, 0x9C, 0xF5),
    };

    /// <summary>
    /// Light accents step lighter, by +0.06 and +0.12. Hover and pressed fills are translucent
    /// black, and pressed is the stronger of the two (alpha 22 against 14).
    /// </summary>
    public static QuaberiaPalette CreateLight(Color accent) => new()
    {
        IsDark = false,
        AccentDefault = accent,
        AccentSecondary = AdjustLightness(accent, 0.06f),
        AccentTertiary = AdjustLightness(accent, 0.12f),
        TextOnAccent = Color.White,
        BackgroundBase = Color.FromArgb(0xF3, 0xF5, 0xF7),
        BackgroundLayer = Color.White,
        BackgroundLayerAlt = Color.FromArgb(0xFA, 0xFB, 0xFC),
        StrokeDefault = Color.FromArgb(0xD6, 0xDC, 0xE2),
        StrokeSubtle = Color.FromArgb(0xE4, 0xE9, 0xED),
        TextPrimary = Color.FromArgb(0x1B, 0x22, 0x28),
        TextSecondary = Color.FromArgb(0x5C, 0x68, 0x73),
        TextDisabled = Color.FromArgb(0xA8, 0xB1, 0xB9),
        FillHover = Color.FromArgb(14, 0, 0, 0),
        FillPressed = Color.FromArgb(22, 0, 0, 0),
        Success = Color.FromArgb(0x18, 0x8A, 0x5C),
        Warning = Color.FromArgb(0x9A, 0x6F, 0x00),
        Error = Color.FromArgb(0xC4, 0x2B, 0x1C),
        Info = Color.FromArgb(0x0B, 0x6B, 0xC4),
    };

    /// <summary>
    /// All four semantic states collapse to ControlText, and hover and pressed both use Highlight.
    /// </summary>
    public static QuaberiaPalette CreateHighContrast() => new()
    {
        IsDark = false,
        IsHighContrast = true,
        AccentDefault = SystemColors.Highlight,
        AccentSecondary = SystemColors.Highlight,
        AccentTertiary = SystemColors.Highlight,
        TextOnAccent = SystemColors.HighlightText,
        BackgroundBase = SystemColors.Control,
        BackgroundLayer = SystemColors.Window,
        BackgroundLayerAlt = SystemColors.Window,
        StrokeDefault = SystemColors.WindowFrame,
        StrokeSubtle = SystemColors.WindowFrame,
        TextPrimary = SystemColors.ControlText,
        TextSecondary = SystemColors.GrayText,
        TextDisabled = SystemColors.GrayText,
        FillHover = SystemColors.Highlight,
        FillPressed = SystemColors.Highlight,
        Success = SystemColors.ControlText,
        Warning = SystemColors.ControlText,
        Error = SystemColors.ControlText,
        Info = SystemColors.ControlText,
    };

    /// <summary>Lightens or darkens a color in HSL space. <paramref name="delta"/> in -1..1.</summary>
    public static Color AdjustLightness(Color c, float delta)
    {
        RgbToHsl(c, out float h, out float s, out float l);
        // The clamp keeps lightness inside 0..1. For example, l = 0.95 with delta 0.12 gives 1.0,
        // which HslToRgb turns into white.
        l = Math.Max(0f, Math.Min(1f, l + delta));
        return HslToRgb(h, s, l);
    }

    private static void RgbToHsl(Color c, out float h, out float s, out float l)
    {
        // Example with (249, 115, 22): r≈0.976, g≈0.451, b≈0.086 and l≈0.531. That gives
        // s≈0.890/0.937≈0.950 and h≈(0.451−0.086)/0.890/6≈0.068.
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2f;

        // When max equals min the colour is a grey, and hue and saturation have no meaning.
        // Setting both to 0 sends the colour down HslToRgb's grey path.
        if (Math.Abs(max - min) < 1e-4f)
        {
            h = 0f;
            s = 0f;
            return;
        }

        float d = max - min;
        // Above half lightness the spread is divided by 2 − max − min instead of max + min. This
        // keeps s inside 0..1 for both dark and light colours.
        s = l > 0.5f ? d / (2f - max - min) : d / (max + min);

        if (max == r)
        {
            // Hue is counted in sixths of the circle. For a red maximum the raw value lies in
            // −1..1, and adding 6 when g < b wraps negatives into 5..6. The green and blue sectors
            // are centred on 2 and 4.
            h = (g - b) / d + (g < b ? 6f : 0f);
        }
        else if (max == g)
        {
            h = (b - r) / d + 2f;
        }
        else
        {
            h = (r - g) / d + 4f;
        }

        h /= 6f;
    }

    private static Color HslToRgb(float h, float s, float l)
    {
        if (s <= 1e-4f)
        {
            int v = (int)Math.Round(l * 255f);
            return Color.FromArgb(v, v, v);
        }

        // q is the highest channel value and p the lowest, and the two are symmetric around l.
        float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
        float p = 2f * l - q;

        // Red samples the hue one third ahead and blue one third behind, so green uses the hue
        // itself.
        return Color.FromArgb(
            (int)Math.Round(HueToRgb(p, q, h + (1f / 3f)) * 255f),
            (int)Math.Round(HueToRgb(p, q, h) * 255f),
            (int)Math.Round(HueToRgb(p, q, h - (1f / 3f)) * 255f));
    }

    private static float HueToRgb(float p, float q, float t)
    {
        // The ±1/3 offsets can push t outside 0..1, so t is wrapped back by one turn.
        if (t < 0f)
        {
            t += 1f;
        }

        if (t > 1f)
        {
            t -= 1f;
        }

        // The channel ramps from p up to q over the first sixth, holds at q until one half, ramps
        // back down to p by two thirds, and stays at p after that.
        if (t < 1f / 6f)
        {
            return p + ((q - p) * 6f * t);
        }

        if (t < 1f / 2f)
        {
            return q;
        }

        if (t < 2f / 3f)
        {
            return p + ((q - p) * ((2f / 3f) - t) * 6f);
        }

        return p;
    }
}
