/*
 * Lets the user choose between the service's installed default refresh interval and a custom value
 * in minutes, through the IGatewayAdmin contract. On Load, LoadAsync fetches the current settings
 * into _current, fills the checkbox label and the spinner, and only then enables Save. SaveAsync
 * turns the choice back into seconds, or null for the installed default, and sends it with the
 * connection overrides taken from _current. Both methods show IPC failures in the status label
 * instead of throwing.
 */
using System.Drawing;
using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// Edits the service's default projection refresh interval through the IPC.
/// </summary>
internal sealed class GatewaySettingsDialog : QuaberiaDialog
{
    /// <summary>
    /// A factory rather than an instance: it is called again for each load and each save.
    /// </summary>
    private readonly Func<IGatewayAdmin> _admin;
    private readonly QuaberiaNumericUpDown _minutes;
    private readonly QuaberiaCheckBox _useInstalled;
    private readonly QuaberiaButton _saveButton;
    // Word-wrapped status row under the refresh row; shows load and save errors.
    private readonly QuaberiaLabel _status = new()
    {
        TextStyle = QuaberiaTextStyle.Secondary,
        AutoSize = true,
        MaximumSize = new Size(392, 0),
        Location = new Point(24, 96),
    };
    /// <summary>
    /// Stays null until a load succeeds, so SaveAsync does nothing before then.
    /// </summary>
    private GetSyncSettingsResult? _current;

    public GatewaySettingsDialog(Func<IGatewayAdmin> admin)
    {
        _admin = admin;
        Text = "Gateway Settings";
        Icon = Program.AppIcon;
        ClientSize = new Size(440, 310);

        var header = new Panel { Dock = DockStyle.Top, Size = new Size(440, 88) };
        header.Controls.Add(new QuaberiaLabel { Text = "Gateway Settings", TextStyle = QuaberiaTextStyle.Title, AutoSize = true, Location = new Point(24, 16) });
        header.Controls.Add(new QuaberiaLabel
        {
            Text = "Default projection refresh for connections without an override.",
            TextStyle = QuaberiaTextStyle.Secondary,
            AutoSize = true,
            Location = new Point(26, 52),
        });

        var body = new Panel { Dock = DockStyle.Fill };
        // Starts disabled because the checkbox starts checked; the CheckedChanged handler keeps
        // the two in step after that.
        _minutes = new QuaberiaNumericUpDown
        {
            Minimum = 1,
            Maximum = 1440,
            Value = 5,
            Location = new Point(154, 52),
            Width = 80,
            Enabled = false,
        };
        _useInstalled = new QuaberiaCheckBox
        {
            AutoSize = true,
            Checked = true,
            Location = new Point(24, 16),
        };
        body.Controls.Add(_useInstalled);
        body.Controls.Add(new QuaberiaLabel { Text = "Refresh (minutes)", AutoSize = true, Location = new Point(24, 56) });
        body.Controls.Add(_minutes);
        body.Controls.Add(_status);

        var buttons = new Panel { Dock = DockStyle.Bottom, Size = new Size(440, 64) };
        var cancelButton = new QuaberiaButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(344, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // Disabled until LoadAsync has the current settings; saving without them would send no
        // overrides.
        _saveButton = new QuaberiaButton { Text = "Save", Variant = QuaberiaButtonVariant.Primary, Bounds = new Rectangle(248, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
        buttons.Controls.AddRange([_saveButton, cancelButton]);

        Controls.Add(body);
        Controls.Add(header);
        Controls.Add(buttons);
        AcceptButton = _saveButton;
        CancelButton = cancelButton;

        // LoadAsync sets Checked to false when an override exists, which also fires this handler
        // and enables the spinner.
        _useInstalled.CheckedChanged += (_, _) => _minutes.Enabled = !_useInstalled.Checked;
        _saveButton.Click += async (_, _) => await SaveAsync();
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var settings = await _admin().GetSyncSettingsAsync();
            _current = settings;

            // The installed default in minutes, so the "use installed default"
            // label reads in the same unit as the spinner under it.
            _useInstalled.Text = $"Use installed default ({settings.InstalledDefaultSeconds / 60} min)";
            // A null DefaultSyncIntervalSeconds means no override, so the checkbox stays checked
            // and the spinner keeps its initial 5.
            if (settings.DefaultSyncIntervalSeconds is { } seconds)
            {
                _useInstalled.Checked = false;
                // Integer division truncates and the clamp keeps the value within the spinner's
                // range. For example, 330 seconds becomes 5, and 30 seconds becomes 0, which is
                // raised to 1.
                _minutes.Value = Math.Clamp(seconds / 60, (int)_minutes.Minimum, (int)_minutes.Maximum);
            }
            _saveButton.Enabled = true;
        }
        catch (Exception ex)
        {
            // After a failed load, _current stays null and Save stays disabled, so the dialog can
            // only be cancelled.
            ShowStatus(GatewayIpcClient.UserMessage(ex), true);
        }
    }

    private async Task SaveAsync()
    {
        if (_current is null) return;
        // Disabled while the call is in flight so a second click cannot send a second save.
        _saveButton.Enabled = false;

        try
        {
            var admin = _admin();
            // A checked box sends null, meaning the installed default; otherwise minutes become
            // seconds, for example 5 becomes 300.
            int? seconds = _useInstalled.Checked ? null : (int)_minutes.Value * 60;
            // The overrides read at load time go back unchanged alongside the new default.
            await admin.SetSyncSettingsAsync(new SetSyncSettingsPayload(seconds, _current.ConnectionOverrides));
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // A lost connection shows the not-reachable text, and other errors show their own
            // message. Save is enabled again so the user can retry.
            ShowStatus(GatewayIpcClient.UserMessage(ex), true);
            _saveButton.Enabled = true;
        }
    }

    private void ShowStatus(string message, bool error)
    {
        _status.Text = message;
        _status.ForeColor = error ? QuaberiaTheme.Palette.Error : QuaberiaTheme.Palette.Success;
    }
}
