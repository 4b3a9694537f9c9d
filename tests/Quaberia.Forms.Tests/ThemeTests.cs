/*
 * Sets the static QuaberiaTheme settings, or the pickers bound to them, and checks that live
 * controls pick up the change: colours after a mode change and heights after a density change. It
 * also checks that pickers and theme stay in step both ways, and that Mode and Density are saved
 * to the registry under the test scope and read back by QuaberiaUserSettings.Initialize. Each test
 * leans on Ui.Run's reset to Dark, Comfortable and Brand. Descendants is shared with ControlTests.
 */
using Microsoft.Win32;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Tests;

public class ThemeTests
{
    [Theory]
    [InlineData(QuaberiaThemeMode.Light, false)]
    [InlineData(QuaberiaThemeMode.Dark, true)]
    public void A_mode_change_rethemes_every_bound_control(QuaberiaThemeMode mode, bool dark) => Ui.Run(() =>
    {
        // The test starts in the opposite mode so that setting the case's mode below is a real
        // change; a Dark case starts from Light.
        QuaberiaTheme.Mode = mode == QuaberiaThemeMode.Dark ? QuaberiaThemeMode.Light : QuaberiaThemeMode.Dark;
        using var form = new QuaberiaForm();
        var panel = new QuaberiaPanel();
        var card = new QuaberiaCard();
        var label = new QuaberiaLabel { TextStyle = QuaberiaTextStyle.Secondary };
        var list = new QuaberiaListView();
        form.Controls.AddRange([panel, card, label, list]);

        // The controls were added before this change, so the checks below test rethemeing, not the
        // colours given at construction.
        QuaberiaTheme.Mode = mode;

        var p = QuaberiaTheme.Palette;
        Assert.Equal(dark, p.IsDark);
        Assert.Equal(p.BackgroundBase, form.BackColor);
        Assert.Equal(p.BackgroundBase, panel.BackColor);
        Assert.Equal(p.BackgroundLayer, card.BackColor);
        Assert.Equal(p.BackgroundLayer, list.BackColor);
        Assert.Equal(p.TextSecondary, label.ForeColor);
    });

    [Fact]
    public void A_density_change_resizes_controls_on_the_theme_height_and_keeps_a_hand_set_one() => Ui.Run(() =>
    {
        using var form = new QuaberiaForm();
        var button = new QuaberiaButton();
        var handSet = new QuaberiaButton { Height = 50 };
        var text = new QuaberiaTextBox();
        var header = new QuaberiaPageHeader();
        form.Controls.AddRange([button, handSet, text, header]);
        // Under the reset default, Comfortable, a text box is 32 high; Compact brings it to 28.
        Assert.Equal(32, text.Height);

        QuaberiaTheme.Density = QuaberiaDensity.Compact;

        Assert.Equal(28, button.Height);
        Assert.Equal(28, text.Height);
        // A height set by hand, 50 here, survives the density change.
        Assert.Equal(50, handSet.Height);
        // The page header follows the metrics' header height, not the control height.
        Assert.Equal(QuaberiaMetrics.HeaderHeight, header.Height);
        Assert.Equal(14f, QuaberiaTheme.TitleFont.Size);
    });

    [Theory]
    [InlineData(0, QuaberiaThemeMode.Dark, "Dark")]
    [InlineData(1, QuaberiaThemeMode.Light, "Light")]
    [InlineData(2, QuaberiaThemeMode.System, "Use Windows setting")]
    public void The_mode_picker_item_and_the_mode_agree(int index, QuaberiaThemeMode mode, string item) => Ui.Run(() =>
    {
        using var picker = new QuaberiaThemeModePicker();
        picker.SelectedIndex = index;
        Assert.Equal(mode, QuaberiaTheme.Mode);

        // This is the reverse direction: the mode set on the theme moves the picker to the
        // matching item.
        QuaberiaTheme.Mode = QuaberiaThemeMode.Dark;
        QuaberiaTheme.Mode = mode;
        Assert.Equal(item, picker.SelectedItem);
    });

    [Fact]
    public void The_appearance_dialog_pickers_drive_the_theme() => Ui.Run(() =>
    {
        using var dialog = new QuaberiaSettingsDialog();
        var pickers = Descendants(dialog).OfType<QuaberiaSettingPickerBase>().ToList();
        // Descendants walks the whole dialog, so pickers nested in panels count too; exactly three
        // are expected.
        Assert.Equal(3, pickers.Count);

        pickers.OfType<QuaberiaDensityPicker>().Single().SelectedIndex = 1;
        // Index 1 stands for Compact in the density picker and for System in the accent picker.
        pickers.OfType<QuaberiaAccentSourcePicker>().Single().SelectedIndex = 1;

        Assert.Equal(QuaberiaDensity.Compact, QuaberiaTheme.Density);
        Assert.Equal(QuaberiaAccentSource.System, QuaberiaTheme.AccentSource);
    });

    [Fact]
    public void Saved_preferences_are_read_back_at_the_next_start() => Ui.Run(() =>
    {
        QuaberiaTheme.Mode = QuaberiaThemeMode.Light;
        QuaberiaTheme.Density = QuaberiaDensity.Compact;
        // The preferences are stored as enum names, as strings, under the scope's subkey.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Quaberia.Forms\" + Ui.Scope))
        {
            Assert.Equal("Light", key?.GetValue("Mode"));
            Assert.Equal("Compact", key?.GetValue("Density"));
        }

        // A next start: nothing initialised yet and the defaults in force.
        var keyPath = typeof(QuaberiaUserSettings).GetField("_keyPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Clearing the private static _keyPath by reflection stands for a fresh process. Forcing
        // the defaults then makes sure Light and Compact can only come back from the registry.
        keyPath.SetValue(null, null);
        QuaberiaTheme.Mode = QuaberiaThemeMode.Dark;
        QuaberiaTheme.Density = QuaberiaDensity.Comfortable;

        QuaberiaUserSettings.Initialize(Ui.Scope);

        Assert.Equal(QuaberiaThemeMode.Light, QuaberiaTheme.Mode);
        Assert.Equal(QuaberiaDensity.Compact, QuaberiaTheme.Density);
    });

    /// <summary>
    /// Depth-first and parent before children; the root itself is left out.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}
