namespace Quaberia.Forms.Theming;

using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Quaberia.Forms.Native;

/// <summary>Global Quaberia.Forms tokens: a single accent, neutral surfaces, neutral typography (Segoe UI) and a light/dark/high-contrast theme.</summary>
public static class QuaberiaTheme
{
    public static event EventHandler? ThemeChanged;

    /// <summary>Quaberia.Forms' own accent. It imitates neither generic blues nor the Office accent.</summary>
    public static readonly Color BrandAccentDark = Color.FromArgb(0xF9, 0x73, 0x16);

    /// <summary>
    /// Same value as BrandAccentDark; the two fields stay separate so either theme can get its own
    /// accent.
    /// </summary>
    public static readonly Color BrandAccentLight = Color.FromArgb(0xF9, 0x73, 0x16);

    private static QuaberiaThemeMode _mode = QuaberiaThemeMode.Dark;
    private static QuaberiaAccentSource _accentSource = QuaberiaAccentSource.Brand;
    private static QuaberiaDensity _density = QuaberiaDensity.Comfortable;

    /// <summary>The current palette. Controls read it in <c>OnPaint</c>, so a theme change only
    /// needs <c>Invalidate()</c>.</summary>
    public static QuaberiaPalette Palette { get; private set; } = QuaberiaPalette.CreateDark(BrandAccentDark);

    /// <summary>True if the current palette is dark. A shortcut for shadows, monograms and the like.</summary>
    public static bool IsDark { get; private set; } = true;

    public static QuaberiaThemeMode Mode
    {
        get => _mode;
        set
        {
            // Assigning the current value raises no ThemeChanged, so QuaberiaUserSettings.Load does
            // not write anything for unchanged values.
            if (_mode != value)
            {
                _mode = value;
                Refresh();
            }
        }
    }

    public static QuaberiaAccentSource AccentSource
    {
        get => _accentSource;
        set
        {
            if (_accentSource != value)
            {
                _accentSource = value;
                Refresh();
            }
        }
    }

    public static QuaberiaDensity Density
    {
        get => _density;
        set
        {
            if (_density != value)
            {
                _density = value;
                // Fonts must be rebuilt before Refresh raises ThemeChanged, or handlers would
                // measure with the old title sizes.
                UpdateDensityFonts();
                Refresh();
            }
        }
    }

    // The title fonts vary with density (a smaller size in Compact), as QuaberiaMetrics does.
    // Body/Caption/Mono do not vary.
    private static void UpdateDensityFonts()
    {
        bool compact = _density == QuaberiaDensity.Compact;
        // Old Font instances are replaced without disposing, since consumers may still hold
        // references to them.
        TitleFont = new Font(DisplayFamily, compact ? 14f : 18f, FontStyle.Bold);
        SubtitleFont = new Font(DisplayFamily, compact ? 11f : 13f, FontStyle.Bold);
    }

    // Neutral system typography, not a visual signature. The first installed family of each
    // list is used, falling back to Segoe UI if none is.
    private static readonly string BodyFamily = FirstInstalled("Segoe UI Variable Text", "Segoe UI");

    private static readonly string DisplayFamily = FirstInstalled("Segoe UI Variable Display", "Segoe UI");
    private static readonly string MonoFamily = FirstInstalled("JetBrains Mono", "Cascadia Mono", "Consolas");

    public static Font BodyFont { get; } = new(BodyFamily, 9f);
    public static Font BodyStrongFont { get; } = new(BodyFamily, 9f, FontStyle.Bold);
    public static Font CaptionFont { get; } = new(BodyFamily, 7.5f);
    public static Font SubtitleFont { get; private set; } = new(DisplayFamily, 13f, FontStyle.Bold);
    public static Font TitleFont { get; private set; } = new(DisplayFamily, 18f, FontStyle.Bold);
    public static Font MonoFont { get; } = new(MonoFamily, 9f);

    /// <summary>
    /// Order in the argument list is priority order: the first installed candidate wins, not the
    /// first in the system's font list.
    /// </summary>
    private static string FirstInstalled(params string[] families)
    {
        try
        {
            using var installed = new InstalledFontCollection();
            foreach (var candidate in families)
            {
                foreach (var family in installed.Families)
                {
                    if (string.Equals(family.Name, candidate, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
        }
        catch
        {
        }

        // Also reached when font enumeration throws.
        return "Segoe UI";
    }

    internal static void HandleSystemChange()
    {
        // A change only matters if something follows the system; a fixed mode with a brand accent
        // ignores it unless high contrast is on, or was on until now.
        if (_mode == QuaberiaThemeMode.System
            || _accentSource == QuaberiaAccentSource.System
            || SystemInformation.HighContrast
            || Palette.IsHighContrast)
        {
            Refresh();
        }
    }

    private static void Refresh()
    {
        // Windows high contrast is a requirement: ignoring it would be inaccessible. It wins over all.
        bool isDark = _mode == QuaberiaThemeMode.Dark
            || (_mode == QuaberiaThemeMode.System && !SystemThemeWatcher.SystemUsesLightTheme());

        QuaberiaPalette palette;
        if (SystemInformation.HighContrast)
        {
            palette = QuaberiaPalette.CreateHighContrast();
            isDark = false;
        }
        else
        {
            // The brand accent is passed as the fallback for when the system accent cannot be
            // read.
            Color accent = _accentSource == QuaberiaAccentSource.System
                ? Dwm.GetAccentColor(isDark ? BrandAccentDark : BrandAccentLight)
                : isDark ? BrandAccentDark : BrandAccentLight;

            palette = isDark
                ? QuaberiaPalette.CreateDark(accent)
                : QuaberiaPalette.CreateLight(accent);
        }

        // IsDark and Palette are both set before the native call and the event, so handlers see a
        // consistent pair.
        IsDark = isDark;
        Palette = palette;

        // Applies the light/dark preference to the process's native chrome.
        UxTheme.ApplyDarkModePreference(isDark);

        // Raised with a null sender since the class is static; raised on every Refresh even if the
        // palette ends up identical.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }
}
