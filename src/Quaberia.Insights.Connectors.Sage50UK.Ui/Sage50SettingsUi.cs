/*
 * A WinForms settings panel for a Sage 50 connector. On load it fills a version list from
 * Sage50Discovery, and choosing a version refills the company list. Test and Save both validate
 * the form through ReadSettings and run a connection test inside RunBusyAsync, which disables both
 * buttons and shows any exception in the status label. Save persists only after a successful test:
 * it stamps the company name returned by the test into the settings JSON, hands that to the
 * context, and closes the host form with OK.
 */
using System.Data.Odbc;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;
using Quaberia.Insights.Connectors.Sage50UK.DataSource;
using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Connectors.Sage50UK.Ui;

internal sealed class Sage50SettingsControl : UserControl
{
    /// <summary>
    /// Upper bound for every connection test; Test and Save both pass it.
    /// </summary>
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(15);
    private readonly ConnectionSettingsContext _context;

    private readonly QuaberiaComboBox _versions = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly QuaberiaComboBox _companies = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly QuaberiaTextBox _username = new() { Width = 280, Text = "MANAGER" };
    private readonly QuaberiaTextBox _password = new() { Width = 280, UseSystemPasswordChar = true };
    private readonly QuaberiaLabel _status = new() { TextStyle = QuaberiaTextStyle.Caption, AutoSize = true, MaximumSize = new(420, 0) };
    private readonly QuaberiaButton _testButton = new() { Text = "Test", Size = new(88, 32) };
    private readonly QuaberiaButton _saveButton = new() { Text = "Save", Variant = QuaberiaButtonVariant.Primary, Size = new(88, 32) };

    public Sage50SettingsControl(ConnectionSettingsContext context)
    {
        _context = context;
        Size = new Size(480, 300);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(layout, "Sage version", _versions);
        AddRow(layout, "Company", _companies);
        AddRow(layout, "Username", _username);
        AddRow(layout, "Password", _password);
        layout.Controls.Add(_status);
        layout.SetColumnSpan(_status, 2);

        QuaberiaButton cancelButton = new() { Text = "Cancel", Size = new(88, 32) };
        cancelButton.Click += (_, _) => FindForm()?.Close();
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(0, 0, 12, 12),
        };
        // With right-to-left flow the first control added sits rightmost, so the order reads Test,
        // Save, Cancel from left to right.
        buttons.Controls.AddRange([cancelButton, _saveButton, _testButton]);

        // The Fill table is added before the Bottom button bar, so the bar has the higher index
        // and WinForms docks it first. The table then fills only the space above the bar.
        Controls.Add(layout);
        Controls.Add(buttons);

        // Setting SelectedIndex in PopulateVersions raises this event, so the companies for the
        // first version load without user action.
        _versions.SelectedIndexChanged += (_, _) => PopulateCompanies();
        // Failures during a test or save are caught in RunBusyAsync and shown in the status label,
        // so they do not escape these async handlers.
        _testButton.Click += async (_, _) => await TestAsync();
        _saveButton.Click += async (_, _) => await SaveAsync();

        // Populate once the control has been loaded.
        Load += (_, _) => PopulateVersions();
    }

    /// <summary>
    /// The table has two columns, so each label and control pair fills one row, with the label in
    /// the autosized first column.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        layout.Controls.Add(new QuaberiaLabel { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) });
        layout.Controls.Add(control);
    }

    private void PopulateVersions()
    {
        // Clearing first keeps a repeated Load from duplicating entries.
        _versions.Items.Clear();
        foreach (var version in Sage50Discovery.GetInstalledVersions())
        {
            _versions.Items.Add(new VersionItem(version));
        }

        if (_versions.Items.Count > 0)
        {
            _versions.SelectedIndex = 0;
        }
        else
        {
            // With no versions, nothing gets selected and the selection event never fires, so the
            // company list stays empty.
            ShowStatus("No Sage 50 ODBC drivers found on this machine. Install Sage 50 v30.1 or later (with its 64-bit ODBC driver) first.", error: true);
        }
    }

    private void PopulateCompanies()
    {
        // The list is cleared before the selection check, so a missing version leaves it empty
        // rather than showing stale companies.
        _companies.Items.Clear();
        if (_versions.SelectedItem is not VersionItem item)
        {
            return;
        }

        foreach (var company in Sage50Discovery.GetCompanies(item.Version.Number))
        {
            _companies.Items.Add(new CompanyItem(company));
        }

        if (_companies.Items.Count > 0)
        {
            _companies.SelectedIndex = 0;
        }
        else
        {
            ShowStatus($"No companies found for Sage 50 v{item.Version.Number}.", error: true);
        }
    }

    /// <summary>
    /// Returns null after writing the reason to the status label. The username is trimmed but the
    /// password is passed as typed, so its spaces are kept.
    /// </summary>
    private Sage50Settings? ReadSettings()
    {
        if (_versions.SelectedItem is not VersionItem item || _companies.SelectedItem is not CompanyItem company)
        {
            ShowStatus("Choose a Sage version and company first.", error: true);
            return null;
        }

        if (_username.Text.Trim().Length == 0)
        {
            ShowStatus("Enter the Sage username (usually MANAGER).", error: true);
            return null;
        }

        // CompanyName is captured from the database on a successful test.
        return new Sage50Settings(item.Version.Number, company.Company.DataPath, _username.Text.Trim(), _password.Text);
    }

    private async Task TestAsync()
    {
        var result = await RunLocalTestAsync();
        // A null result means validation failed, and failures were already reported inside
        // RunLocalTestAsync, so only success needs a message here.
        if (result?.Success == true)
        {
            ShowStatus($"Connected. Company: {result.CompanyName ?? "(name unavailable)"}", error: false);
        }
    }

    private async Task SaveAsync()
    {
        var result = await RunLocalTestAsync();
        // ReadSettings runs a second time because RunLocalTestAsync returns only the test result,
        // not the settings it tested.
        if (result?.Success != true || ReadSettings() is not { } settings)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // The `with` copy adds the company name read during the test, since ReadSettings
            // always leaves CompanyName unset.
            var status = await _context.SaveAsync((settings with { CompanyName = result.CompanyName }).ToJson(), CancellationToken.None);
            ShowStatus(status, error: false);
            if (FindForm() is { } form)
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
        });
    }

    private async Task<Sage50TestResult?> RunLocalTestAsync()
    {
        if (ReadSettings() is not { } settings)
        {
            return null;
        }

        // This is assigned inside the lambda. If the test throws, RunBusyAsync shows the error and
        // the result stays null for the caller.
        Sage50TestResult? result = null;
        await RunBusyAsync(async () =>
        {
            ShowStatus("Testing connection...", error: false);
            result = await Sage50Discovery.TestConnectionAsync(settings, TestTimeout, CancellationToken.None);
            if (!result.Success)
            {
                ShowStatus(result.Message, error: true);
            }
        });

        return result;
    }

    private async Task RunBusyAsync(Func<Task> work)
    {
        // Disabling both buttons stops a second test or save from starting while one is still
        // running.
        _testButton.Enabled = _saveButton.Enabled = false;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, error: true);
        }
        finally
        {
            // A successful save closes the form before this runs, so the controls may already be
            // disposed.
            if (!IsDisposed)
            {
                _testButton.Enabled = _saveButton.Enabled = true;
            }
        }
    }

    private void ShowStatus(string message, bool error)
    {
        _status.Text = message;
        // Colour is the only thing that marks a message as an error or a success.
        _status.ForeColor = error ? QuaberiaTheme.Palette.Error : QuaberiaTheme.Palette.Success;
    }

    private sealed record VersionItem(Sage50Version Version)
    {
        /// <summary>
        /// The combo box shows each item's ToString text.
        /// </summary>
        public override string ToString() => $"Sage 50 v{Version.Number}";
    }

    private sealed record CompanyItem(Sage50Company Company)
    {
        public override string ToString() => Company.Name;
    }
}

/// <summary>
/// Settings shell that lets the user pick a locally installed Sage 50 version and one of its companies, then proves the
/// connection works before the shell persists the settings.
/// </summary>
public sealed class Sage50SettingsUi : IConnectorSettingsUi
{
    /// <summary>
    /// The host matches this key to select this connector's settings UI.
    /// </summary>
    public string ConnectorType => "sage50uk";

    public Control CreateSettingsControl(ConnectionSettingsContext context) => new Sage50SettingsControl(context);
}
