using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Controls;

namespace Quaberia.Forms;

/// <summary>
/// The appearance dialog: the theme mode, accent source and density pickers. A choice applies at
/// once to every open window, and QuaberiaUserSettings keeps it for the next start.
/// </summary>
public class QuaberiaSettingsDialog : QuaberiaDialog
{
    public QuaberiaSettingsDialog()
    {
        Text = "Appearance";
        ClientSize = new Size(440, 272);

        var header = new Panel { Dock = DockStyle.Top, Size = new Size(440, 64) };
        header.Controls.Add(new QuaberiaLabel { Text = "Appearance", TextStyle = QuaberiaTextStyle.Subtitle, AutoSize = true, Location = new Point(24, 16) });

        var body = new Panel { Dock = DockStyle.Fill };
        AddRow(body, 8, "Theme", new QuaberiaThemeModePicker());
        AddRow(body, 52, "Accent colour", new QuaberiaAccentSourcePicker());
        AddRow(body, 96, "Density", new QuaberiaDensityPicker());

        var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(440, 64) };
        var close = new QuaberiaButton
        {
            Text = "Close",
            Variant = QuaberiaButtonVariant.Primary,
            DialogResult = DialogResult.OK,
            Bounds = new Rectangle(328, 16, 88, 32),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        footer.Controls.Add(close);

        Controls.Add(body);
        Controls.Add(header);
        Controls.Add(footer);
        AcceptButton = close;
        CancelButton = close;
    }

    private static void AddRow(Control body, int y, string label, QuaberiaComboBox picker)
    {
        body.Controls.Add(new QuaberiaLabel { Text = label, AutoSize = true, Location = new Point(24, y + 8) });
        picker.Location = new Point(160, y);
        picker.Width = 256;
        body.Controls.Add(picker);
    }
}
