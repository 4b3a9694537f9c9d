/*
 * Read-only viewer for the *.log files in one of two fixed directories. Setting the source index
 * at the end of the constructor runs LoadFileList. LoadFileList selects the first file, and that
 * selection runs LoadContent, which shows the last part of the file scrolled to the end. Refresh
 * rereads only the selected file, not the file list.
 */
using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// Read-only log viewer: a source (service ProgramData logs, or the app's
/// own logs), a file, and the selected file's tail.
/// </summary>
internal sealed class LogsForm : QuaberiaForm
{
    /// <summary>
    /// This is 262,144 bytes; longer files are read from that many bytes before their end, so the
    /// first line shown may be partial.
    /// </summary>
    private const int TailBytes = 256 * 1024;
    /// <summary>
    /// Each entry's position must match its index in the source combo box, because
    /// SelectedDirectory looks entries up by that index.
    /// </summary>
    private static readonly (string Name, string Directory)[] Sources =
    [
        ("Service", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quaberia.Insights.Gateway", "logs")),
        ("App", Program.LogDirectory),
    ];

    private readonly QuaberiaComboBox _source;
    private readonly QuaberiaComboBox _file;
    private readonly QuaberiaTextBox _content;

    public LogsForm()
    {
        Text = "Quaberia Insights Gateway - Logs";
        Icon = Program.AppIcon;

        CustomCaption = true;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 480);
        MinimumSize = new Size(560, 320);
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        _source = new QuaberiaComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 140,
            Location = new Point(0, 0),
        };
        foreach (var s in Sources)
            _source.Items.Add(s.Name);
        // Changing the source rebuilds the file list, and that in turn reloads the content.
        _source.SelectedIndexChanged += (_, _) => LoadFileList();

        _file = new QuaberiaComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 300,
            Location = new Point(148, 0),
        };
        _file.SelectedIndexChanged += (_, _) => LoadContent();

        // Refresh as the header's command; Escape closes the form.
        var page = new QuaberiaPageHeader
        {
            Title = "Logs",
            Subtitle = "Service logs from ProgramData; app logs from LocalAppData.",
        };
        var refresh = new QuaberiaButton { Text = "Refresh" };
        // Rereads the selected file so newly written lines appear. Files created since the list
        // was built do not appear until the source changes.
        refresh.Click += (_, _) => LoadContent();
        page.Commands.Add(refresh);

        var commandsRow = new Panel { Dock = DockStyle.Top, Height = QuaberiaMetrics.SearchRowHeight };
        commandsRow.Controls.AddRange([_source, _file]);
        _content = new QuaberiaTextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
        };
        // No wrapping keeps each log entry on one line; horizontal scrolling handles long lines.
        _content.InnerTextBox.WordWrap = false;
        _content.InnerTextBox.Font = QuaberiaTheme.MonoFont;

        var contentCard = new QuaberiaCard { Dock = DockStyle.Fill, Flush = true };
        contentCard.Controls.Add(_content);
        var tail = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 0, 0, QuaberiaMetrics.PageGutterX - QuaberiaMetrics.PageGutterY),
        };
        // The fill card is added before the top-docked rows because controls added later are
        // docked first. This leaves the card the space the rows do not take.
        tail.Controls.Add(contentCard);
        tail.Controls.Add(commandsRow);
        tail.Controls.Add(page);

        var pageHost = new QuaberiaPageHost { Dock = DockStyle.Fill };
        pageHost.Controls.Add(tail);

        Controls.Add(pageHost);
        // Set last so the selection-changed handlers run only after every control exists.
        _source.SelectedIndex = 0;
    }

    /// <summary>
    /// The Math.Max guards against -1 when no source is selected, falling back to the first entry.
    /// </summary>
    private string SelectedDirectory =>
        Sources[Math.Max(0, _source.SelectedIndex)].Directory;

    private void LoadFileList()
    {
        _file.Items.Clear();
        if (Directory.Exists(SelectedDirectory))
        {
            // Sorted by file name, descending.
            foreach (var f in Directory.EnumerateFiles(SelectedDirectory, "*.log")
                         .OrderByDescending(Path.GetFileName))
                _file.Items.Add(Path.GetFileName(f));
        }

        // An empty or missing directory leaves no file to select, so the message replaces any
        // earlier content.
        if (_file.Items.Count > 0)
            _file.SelectedIndex = 0;
        else
            _content.Text = $"No log files in {SelectedDirectory}";
    }

    private void LoadContent()
    {
        // Nothing happens when no file is selected.
        if (_file.SelectedItem is not string name) return;
        try
        {
            var path = Path.Combine(SelectedDirectory, name);
            // FileShare.ReadWrite allows opening a log that another process still has open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For example, a 1,000,000-byte file is read from offset 737,856.
            if (fs.Length > TailBytes)
                fs.Seek(-TailBytes, SeekOrigin.End);
            using var reader = new StreamReader(fs);
            _content.Text = reader.ReadToEnd();
            // Moving the caret to the end scrolls to the newest lines.
            _content.InnerTextBox.SelectionStart = _content.InnerTextBox.TextLength;
            _content.InnerTextBox.ScrollToCaret();
        }
        catch (Exception ex)
        {
            // Open or read failures, such as a file removed since the list was built, are shown in
            // place of the content.
            _content.Text = ex.Message;
        }
    }
}
