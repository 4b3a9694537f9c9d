using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Shared base of the three Settings pickers (theme mode, accent source,
/// density): a dropdown-list themed combo that stays in sync with
/// <see cref="QuaberiaTheme"/> both ways, so a setting changed elsewhere (or the
/// Windows-following theme switching light/dark on its own) updates the
/// picker.
/// </summary>
public abstract class QuaberiaSettingPickerBase : QuaberiaComboBox
{
    private bool _syncing;

    private protected QuaberiaSettingPickerBase(string[] options)
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        Items.AddRange(options);
        SelectedIndexChanged += (s, e) =>
        {
            // Writes back only on user-driven changes: Sync sets _syncing, and an index of -1 (no
            // selection) is ignored.
            if (!_syncing && SelectedIndex >= 0) ThemeIndex = SelectedIndex;
        };
        ThemeBinder.Bind(this, Sync);
    }

    /// <summary>The bound <see cref="QuaberiaTheme"/> setting as the matching item index.</summary>
    protected abstract int ThemeIndex { get; set; }

    private void Sync()
    {
        _syncing = true;
        // The enum value is used directly as the item index, so the option lists must stay in enum
        // declaration order.
        SelectedIndex = ThemeIndex;
        _syncing = false;
    }
}

/// <summary>Light / dark / follow-Windows picker over <see cref="QuaberiaTheme.Mode"/>.</summary>
public class QuaberiaThemeModePicker : QuaberiaSettingPickerBase
{
    /// <summary>
    /// The order must match QuaberiaThemeMode's values: Dark = 0, Light = 1, follow Windows = 2.
    /// </summary>
    public QuaberiaThemeModePicker() : base(["Dark", "Light", "Use Windows setting"]) { }

    protected override int ThemeIndex
    {
        get => (int)QuaberiaTheme.Mode;
        set => QuaberiaTheme.Mode = (QuaberiaThemeMode)value;
    }
}

/// <summary>Quaberia brand accent vs the Windows accent picker selection.</summary>
public class QuaberiaAccentSourcePicker : QuaberiaSettingPickerBase
{
    /// <summary>
    /// The order must match QuaberiaAccentSource's values.
    /// </summary>
    public QuaberiaAccentSourcePicker() : base(["Quaberia brand", "Windows accent colour"]) { }

    protected override int ThemeIndex
    {
        get => (int)QuaberiaTheme.AccentSource;
        set => QuaberiaTheme.AccentSource = (QuaberiaAccentSource)value;
    }
}

/// <summary>Comfortable / compact UI density picker.</summary>
public class QuaberiaDensityPicker : QuaberiaSettingPickerBase
{
    /// <summary>
    /// The order must match QuaberiaDensity's values.
    /// </summary>
    public QuaberiaDensityPicker() : base(["Comfortable", "Compact"]) { }

    protected override int ThemeIndex
    {
        get => (int)QuaberiaTheme.Density;
        set => QuaberiaTheme.Density = (QuaberiaDensity)value;
    }
}
