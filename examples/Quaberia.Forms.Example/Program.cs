using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Example;

/// <summary>
/// One window of the themed controls: a page header with buttons of each variant, a card holding
/// a list view and a text box, an info bar and a status strip. "Appearance..." opens the
/// appearance dialog; a change there re-themes the window at once.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ExampleForm());
    }
}

internal sealed class ExampleForm : QuaberiaForm
{
    public ExampleForm()
    {
        Text = "Quaberia.Forms example";
        CustomCaption = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 560);

        var header = new QuaberiaPageHeader { Title = "Connections", Subtitle = "Themed controls under the current appearance." };
        var appearance = new QuaberiaButton { Text = "Appearance...", Variant = QuaberiaButtonVariant.Primary, Width = 120 };
        appearance.Click += (_, _) =>
        {
            using var dialog = new QuaberiaSettingsDialog();
            dialog.ShowDialog(this);
        };
        var standard = new QuaberiaButton { Text = "Standard" };
        var subtle = new QuaberiaButton { Text = "Subtle", Variant = QuaberiaButtonVariant.Subtle };
        subtle.Click += (_, _) => QuaberiaMessageBox.Show(this, "A themed message box.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        header.Commands.AddRange([appearance, standard, subtle]);

        var list = new QuaberiaListView { Dock = DockStyle.Fill, MultiSelect = false };
        list.Columns.Add("Connection", 220);
        list.Columns.Add("Connector", 140);
        list.Columns.Add("Last sync", 180);
        // The last column takes the rest of the width, as the app's connection list does.
        list.ClientSizeChanged += (_, _) => list.Columns[2].Width = Math.Max(180, list.ClientSize.Width - 360);
        foreach (var (name, connector, sync) in new[] { ("Head office", "Sage 50", "2 minutes ago"), ("Warehouse", "Sage 50", "1 hour ago"), ("Shop", "Sage 50", "never") })
            list.Items.Add(new ListViewItem([name, connector, sync]));
        list.Items[0].Selected = true;

        var search = new QuaberiaTextBox { Dock = DockStyle.Top, Text = "Search connections" };
        var card = new QuaberiaCard { Dock = DockStyle.Fill };
        card.Controls.Add(list);
        card.Controls.Add(new Panel { Dock = DockStyle.Top, Height = QuaberiaMetrics.CardGap });
        card.Controls.Add(search);
        card.Controls.Add(new QuaberiaCardHeader { Title = "Connections" });

        var barHost = new QuaberiaGapPanel { Dock = DockStyle.Top, Height = 56, GapEdges = AnchorStyles.Bottom };
        barHost.Controls.Add(new QuaberiaInfoBar { Dock = DockStyle.Fill, Severity = QuaberiaInfoBarSeverity.Warning, Title = "Gateway", Message = "The cloud is not reachable; queries wait until it is." });

        var body = new Panel { Dock = DockStyle.Fill };
        body.Controls.Add(card);
        body.Controls.Add(barHost);
        body.Controls.Add(header);
        var page = new QuaberiaPageHost { Dock = DockStyle.Fill };
        page.Controls.Add(body);

        var status = new QuaberiaStatusStrip();
        status.Items.Add(new QuaberiaToolStripStatusGlyph("\uE930", QuaberiaInfoBarSeverity.Success));
        status.Items.Add(new ToolStripStatusLabel("Service connected"));

        Controls.Add(page);
        Controls.Add(status);
    }
}
