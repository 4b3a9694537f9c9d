namespace Quaberia.Forms.Theming;

using System;
using Microsoft.Win32;

/// <summary>
/// Keeps the user's theme and accent preference in
/// <c>HKCU\Software\Quaberia.Forms\&lt;scope&gt;</c>. Call <see cref="Initialize"/> once at
/// startup; from then on every change of <see cref="QuaberiaTheme.Mode"/>,
/// <see cref="QuaberiaTheme.AccentSource"/> or <see cref="QuaberiaTheme.Density"/> is saved by itself.
/// </summary>
public static class QuaberiaUserSettings
{
    /// <summary>
    /// Null means not initialized; it also acts as the once-only guard, so a second Initialize with
    /// another scope is ignored.
    /// </summary>
    private static string? _keyPath;
    private static bool _loading;

    /// <param name="scope">Scoping key under <c>HKCU\Software\Quaberia.Forms\</c>. Default: the
    /// application's name (<see cref="System.Windows.Forms.Application.ProductName"/>).
    /// An application should pass its own prefix so that the preference is not shared
    /// between products.</param>
    public static void Initialize(string? scope = null)
    {
        if (_keyPath is not null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(scope))
        {
            // ProductName is used unchanged as a registry subkey name.
            scope = System.Windows.Forms.Application.ProductName;
        }

        _keyPath = $@"Software\Quaberia.Forms\{scope}";
        // Load runs before the save handler is attached; setters in Load still raise ThemeChanged,
        // and _loading guards against saving then.
        Load();

        QuaberiaTheme.ThemeChanged += (s, e) =>
        {
            if (!_loading)
            {
                // Saves on any ThemeChanged, including system-triggered refreshes, rewriting the
                // same three values.
                Save();
            }
        };
    }

    private static void Load()
    {
        _loading = true;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_keyPath!);
            if (key is null)
            {
                return;
            }

            // Values are stored as enum names; TryParse also accepts numeric strings, and anything
            // unparseable keeps the current setting.
            if (Enum.TryParse(key.GetValue("Mode") as string, out QuaberiaThemeMode mode))
            {
                QuaberiaTheme.Mode = mode;
            }

            if (Enum.TryParse(key.GetValue("AccentSource") as string, out QuaberiaAccentSource source))
            {
                QuaberiaTheme.AccentSource = source;
            }

            if (Enum.TryParse(key.GetValue("Density") as string, out QuaberiaDensity density))
            {
                QuaberiaTheme.Density = density;
            }
        }
        catch
        {
            // Unreadable preferences: carry on with the default theme/accent/density without blocking the app.
        }
        finally
        {
            // Reset in finally so an exception while reading does not leave saving disabled for
            // good.
            _loading = false;
        }
    }

    private static void Save()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath!);
            key.SetValue("Mode", QuaberiaTheme.Mode.ToString());
            key.SetValue("AccentSource", QuaberiaTheme.AccentSource.ToString());
            key.SetValue("Density", QuaberiaTheme.Density.ToString());
        }
        catch
        {
            // Failing to save the preference must not break the running interface.
        }
    }
}
