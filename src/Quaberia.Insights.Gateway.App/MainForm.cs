using Microsoft.Extensions.Logging;
using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;
using Quaberia.Insights.Connectors.Sage50UK.Ui;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Ipc;
using Quaberia.Ipc.Client;
using Quaberia.Update;
using Quaberia.Update.Forms;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// The gateway management UI. It shows one list of the desk's connections, with commands to add,
/// configure, remove and sync them, plus enrol and unenrol actions. These are driven by the
/// gateway service over the local authenticated channel. Everything that touches the service goes
/// through the admin surface (<see cref="IGatewayAdmin"/>). Connector settings dialogs are
/// built by the <see cref="IConnectorSettingsUi"/> that matches a connection's connector type.
/// </summary>
internal sealed class MainForm : QuaberiaForm
{
    private const string AppTitle = "Quaberia Insights Gateway";

    /// <summary>This build's connector settings dialogs, picked by a connection's connector type.</summary>
    private static readonly IConnectorSettingsUi[] SettingsUis =
    [
        new Sage50SettingsUi(),
    ];

    private readonly System.Windows.Forms.Timer _timer;
    private readonly QuaberiaPageHeader _header;
    private readonly QuaberiaGapPanel _errorHost;
    private readonly QuaberiaInfoBar _errorBar;
    private readonly QuaberiaCardHeader _cardHeader;
    private readonly QuaberiaLabel _emptyLabel;
    private readonly QuaberiaListView _connections;
    private readonly QuaberiaButton _addButton;
    private readonly QuaberiaButton _configureButton;
    private readonly QuaberiaButton _removeButton;
    private readonly QuaberiaButton _syncButton;
    private readonly QuaberiaButton _enrolButton;
    private readonly QuaberiaContextMenuStrip _moreMenu;
    private readonly ToolStripMenuItem _settingsItem;
    private readonly ToolStripMenuItem _unenrolItem;
    private readonly ToolStripMenuItem _checkUpdatesItem;
    private readonly QuaberiaToolStripStatusGlyph _okGlyph;
    private readonly QuaberiaToolStripStatusGlyph _warnGlyph;
    private readonly ToolStripStatusLabel _serviceLabel;
    private readonly ToolStripStatusLabel _cloudLabel;

    private IpcConnection? _connection;
    private IGatewayAdmin? _admin;
    private bool _refreshing;
    private bool _enrolled;
    private int _ticks;
    private IReadOnlyList<CloudConnectionRow> _cloudRows;
    private Dictionary<string, GatewayConnectionRow> _healthByConnection;

    /// <summary>The live service surface; null while the service is unreachable.</summary>
    private IGatewayAdmin Admin => _admin
        ?? throw new InvalidOperationException(GatewayIpcClient.NotReachableMessage);

    public MainForm()
    {
        _timer = new System.Windows.Forms.Timer { Interval = 3000 };
        _header = new QuaberiaPageHeader { Title = AppTitle };
        _cardHeader = new QuaberiaCardHeader { Title = "Connections" };
        _moreMenu = new QuaberiaContextMenuStrip();
        _okGlyph = new QuaberiaToolStripStatusGlyph("\uE930", QuaberiaInfoBarSeverity.Success);
        _warnGlyph = new QuaberiaToolStripStatusGlyph("\uE7BA", QuaberiaInfoBarSeverity.Warning);
        _serviceLabel = new ToolStripStatusLabel("Contacting the gateway service...");
        _cloudLabel = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        _cloudRows = [];
        _healthByConnection = [];

        Text = AppTitle;
        Icon = Program.AppIcon; // The branded window icon.
        CustomCaption = true;
        // Page-height window.
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(900, 550);
        MinimumSize = new System.Drawing.Size(900, 460);

        QuaberiaStatusStrip statusStrip = new();
        statusStrip.Items.AddRange([_okGlyph, _warnGlyph, _serviceLabel, _cloudLabel]);
        _okGlyph.Visible = false;

        _connections = new QuaberiaListView { Dock = DockStyle.Fill, MultiSelect = false };
        _connections.Columns.Add("Connection", 190);
        _connections.Columns.Add("Connector", 90);
        _connections.Columns.Add("Company", 150);
        _connections.Columns.Add("Last sync", 130);
        _connections.Columns.Add("Health", 120);
        _connections.ClientSizeChanged += (_, _) =>
        {
            // The Health column takes the remaining width, but never less than 120 pixels. For
            // example, with a client width of 800 it gets 800 − 560 = 240.
            _connections.Columns[4].Width = Math.Max(120,
                _connections.ClientSize.Width - _connections.Columns[0].Width
                - _connections.Columns[1].Width - _connections.Columns[2].Width - _connections.Columns[3].Width);
        };
        _connections.SelectedIndexChanged += (_, _) => UpdateButtons();
        _connections.DoubleClick += OnConfigure;
        _connections.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) OnRemove(this, EventArgs.Empty);
        };
        _emptyLabel = new QuaberiaLabel
        {
            Text = "No connections yet — choose New to get started.",
            Dock = DockStyle.Fill,
            TextStyle = QuaberiaTextStyle.Body,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Visible = false,
        };
        QuaberiaCard card = new() { Dock = DockStyle.Fill };
        card.Controls.Add(_connections);
        // Docking lays out controls in reverse order of adding, so the header docks first and the
        // fill controls take what remains.
        card.Controls.Add(_emptyLabel);   // Added before the header so it fills the body.
        card.Controls.Add(_cardHeader);

        _errorHost = new QuaberiaGapPanel { Dock = DockStyle.Top, Height = 56, GapEdges = AnchorStyles.Bottom, Visible = false };
        _errorBar = new QuaberiaInfoBar { Dock = DockStyle.Fill, Severity = QuaberiaInfoBarSeverity.Error, Title = "Gateway", IsClosable = true };
        _errorBar.CloseClicked += (_, _) => _errorHost.Visible = false;
        _errorHost.Controls.Add(_errorBar);

        _header.Subtitle = "Contacting the gateway service...";
        _enrolButton = new QuaberiaButton { Text = "Enrol...", Variant = QuaberiaButtonVariant.Primary, Visible = false };
        _enrolButton.Click += (_, _) => ShowWizard();
        _addButton = new QuaberiaButton { Text = "New", Variant = QuaberiaButtonVariant.Primary, Visible = false };
        _addButton.Click += OnAddConnection;
        _configureButton = new QuaberiaButton { Text = "Configure", Enabled = false };
        _configureButton.Click += OnConfigure;
        _removeButton = new QuaberiaButton { Text = "Remove", Enabled = false };
        _removeButton.Click += OnRemove;
        _syncButton = new QuaberiaButton { Text = "Sync now", Enabled = false };
        _syncButton.Click += OnSync;
        QuaberiaButton moreButton = new() { Text = "More", Variant = QuaberiaButtonVariant.Standard, Width = 72 };
        moreButton.Click += (_, _) => _moreMenu.ShowBelow(moreButton);
        _header.Commands.AddRange([_enrolButton, _addButton, _configureButton, _removeButton, _syncButton, moreButton]);

        _settingsItem = new ToolStripMenuItem("Gateway Settings...", null,
            (_, _) =>
            {
                using GatewaySettingsDialog dialog = new(() => Admin);
                dialog.ShowDialog(this);
            });
        _unenrolItem = new ToolStripMenuItem("Unenrol", null, OnUnenrol);
        _checkUpdatesItem = new ToolStripMenuItem("Check for updates...", null, OnCheckForUpdates);
        _moreMenu.Items.Add(_settingsItem);
        _moreMenu.Items.Add(new ToolStripMenuItem("Appearance...", null, (_, _) =>
        {
            using QuaberiaSettingsDialog dialog = new();
            dialog.ShowDialog(this);
        }));
        _moreMenu.Items.Add(new ToolStripMenuItem("Logs...", null, (_, _) => new LogsForm().Show(this)));
        _moreMenu.Items.Add(new ToolStripSeparator());
        _moreMenu.Items.Add(_unenrolItem);
        _moreMenu.Items.Add(new ToolStripSeparator());
        _moreMenu.Items.Add(_checkUpdatesItem);
        _moreMenu.Items.Add(new ToolStripMenuItem("About", null, OnAbout));
        _moreMenu.Opening += (_, _) =>
        {
            _settingsItem.Enabled = _admin is not null;
            // While a check runs, the wait cursor disables this item.
            _checkUpdatesItem.Enabled = _admin is not null && !UseWaitCursor;
            _unenrolItem.Enabled = _enrolled;
        };

        // The gutter-inset page body — status strip stays edge-to-edge outside it.
        Panel body = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 0, 0, QuaberiaMetrics.PageGutterX - QuaberiaMetrics.PageGutterY),
        };
        body.Controls.Add(card);
        body.Controls.Add(_errorHost);
        body.Controls.Add(_header);
        QuaberiaPageHost page = new() { Dock = DockStyle.Fill };
        page.Controls.Add(body);
        // The status strip is added last, so it docks before the page, and the page fills the
        // space above it.
        Controls.Add(page);     // Page body stacked after the status strip; it fills the rest.
        Controls.Add(statusStrip);

        _timer.Tick += OnTick;
        // Created at first show, not in the constructor, so the UI synchronization context is in place.
        Load += (_, _) => StartIpc();
        FormClosed += OnClosed;
        _timer.Start();
    }

    private void ShowError(string message)
    {
        _errorBar.Message = message;
        _errorHost.Visible = true;
    }

    private void ClearError() => _errorHost.Visible = false;

    private void SetServiceState(bool connected, string text)
    {
        _okGlyph.Visible = connected;
        _warnGlyph.Visible = !connected;
        _serviceLabel.Text = text;
    }

    /// <summary>
    /// Opens the authenticated IPC channel to the gateway service. Its callbacks run on the form's
    /// own synchronization context, so the handlers below assign straight to controls.
    /// </summary>
    private void StartIpc()
    {
        try
        {
            _connection = IpcConnection.Start(GatewayIpcClient.BuildOptions(SynchronizationContext.Current), Program.Log);
            _connection.StateChanged += OnIpcStateChanged;
        }
        catch (IpcConfigurationException e)
        {
            QuaberiaMessageBox.Show(this, e.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Close is safe during Load, and the form never shows without a channel.
            Close();
        }
    }

    private async void OnIpcStateChanged(object? sender, IpcConnectionStateChanged e)
    {
        // State changes can still arrive after the form is gone, and touching controls then would
        // throw.
        if (IsDisposed) return;
        switch (e.State)
        {
            case IpcConnectionState.Connected:
                _admin = _connection!.Get<IGatewayAdmin>();
                _admin.UpdateAvailable += OnUpdateAvailable;
                // The app exits when the service announces it is installing an update.
                _admin.UpdateInstalling += (_, _) => Application.Exit();
                ClearError();
                SetServiceState(true, "Service connected");
                // The enrolment wizard is offered only on the first connection, not on a reconnect.
                await RefreshAllAsync(showWizardWhenUnenrolled: !e.IsReconnect);
                return;
            case IpcConnectionState.Connecting:
                SetServiceState(false, "Contacting the gateway service...");
                _header.Subtitle = "Contacting the gateway service...";
                return;
            case IpcConnectionState.Faulted:
                // A protocol mismatch or a failed server identity check cannot be recovered by
                // reconnecting, so the form closes instead of waiting.
                if (e.Error is IpcProtocolMismatchException mismatch)
                {
                    QuaberiaMessageBox.Show(this,
                        $"This app (protocol v{mismatch.Expected}) does not match the installed gateway " +
                        $"service (protocol v{mismatch.Actual}). Update both to the same release.",
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                    return;
                }
                if (e.Error is IpcServerVerificationException)
                {
                    QuaberiaMessageBox.Show(this,
                        "The gateway service failed identity verification: " + e.Error.Message,
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                    return;
                }
                break;
        }
        // Connecting returns early. A Faulted state without a fatal error, and any other
        // state, falls through to here and clears the proxy and the enrolled state. Every action
        // that uses Admin then fails with the "Could not reach" message until the next connect.
        _admin = null;
        _enrolled = false;
        SetServiceState(false, "Gateway service unavailable");
        _header.Subtitle = "Gateway service unavailable.";
        _cloudLabel.Text = string.Empty;
        UpdateButtons();
    }

    /// <summary>
    /// The service's version check found a release: ask the user and send the answer back to
    /// the service.
    /// </summary>
    private async void OnUpdateAvailable(object? sender, UpdateAvailableEvent e)
    {
        // The proxy is captured once, because the field can be nulled by a disconnect while the
        // prompt is awaited. A version string that cannot be parsed is ignored without any answer
        // being sent.
        IGatewayAdmin? admin = _admin;
        if (admin is null || IsDisposed || !Version.TryParse(e.Version, out Version? version))
        {
            return;
        }
        bool install = await UpdatePrompt.AskAsync(
            this, AppTitle, new UpdateInfo(version, null, string.Empty), CancellationToken.None);
        try
        {
            // The reply echoes the version string the service sent, not the parsed one, so it
            // matches the service's own value exactly.
            await admin.RespondToUpdateAsync(new UpdateResponsePayload(e.Version, install));
        }
        catch (Exception ex)
        {
            Program.Log.LogWarning("Update answer failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The "More" menu's "Check for updates..." item: an on-demand check in the service. When the
    /// service's answer is "up to date" it says so. The check runs with a wait cursor.
    /// </summary>
    private async void OnCheckForUpdates(object? sender, EventArgs e)
    {
        UseWaitCursor = true;
        try
        {
            // This throws before any await when the service is unreachable. The catch below turns
            // that into the error bar.
            UpdateCheckResult result = await Admin.CheckForUpdatesAsync(CancellationToken.None);
            if (IsDisposed) return;
            ClearError();
            // A null version means up to date. Otherwise nothing is shown here, so the same
            // release is never prompted twice.
            if (result.Version is null)
            {
                QuaberiaMessageBox.Show(this,
                    $"Quaberia Insights Gateway v{Application.ProductVersion} is up to date.",
                    AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // else: the service's UpdateAvailable event drives the ask-and-install flow above.
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ShowError(GatewayIpcClient.UserMessage(ex));
        }
        finally
        {
            // The wait cursor also disables the menu item while a check is running, so that the
            // checks cannot overlap.
            if (!IsDisposed) UseWaitCursor = false;
        }
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        // Every tick is 3000 ms, so every tenth tick re-reads the cloud list about every 30
        // seconds. For example, ticks 10, 20 and 30 fall at 30 s, 60 s and 90 s. Status and health
        // are still read on every tick.
        bool refreshCloudList = ++_ticks % 10 == 0; // The cloud list changes rarely; one read every ~30s is plenty.
        await RefreshStatusAsync(showWizardWhenUnenrolled: false, refreshCloudList);
    }

    /// <summary>Full refresh used after an admin action and a connect: gateway status, then —
    /// while enrolled — the connection list.</summary>
    private Task RefreshAllAsync(bool showWizardWhenUnenrolled) => RefreshStatusAsync(showWizardWhenUnenrolled, refreshCloudList: true);

    private async Task RefreshStatusAsync(bool showWizardWhenUnenrolled, bool refreshCloudList)
    {
        // The flag stops overlapping refreshes: the timer, a connect and an admin action can all
        // start one while an earlier await is pending. Any of them that arrives in the meantime is
        // dropped, not queued. The null check makes ticks do nothing while the service is
        // unreachable.
        if (_refreshing || _admin is null) return;
        _refreshing = true;
        bool wizard = false;
        try
        {
            GatewayStatus status = await Admin.GetStatusAsync();
            if (IsDisposed) return;
            ClearError();
            _enrolled = status.Enrolled;
            // Switch client configuration to match the service — cloud actions taken here then
            // follow the same environment.
            AppConfig config = status.Enrolled && status.CloudUrl is not null
                ? Clouds.Known(status.CloudUrl) ?? Program.Config with { CloudBaseUrl = status.CloudUrl }
                : Program.StartupConfig;
            Program.Config = config;
            _header.Subtitle = status.Enrolled
                ? $"Enrolled with {Clouds.NameOf(Program.Config.CloudBaseUrl)} - gateway ID: {status.GatewayId} (v{status.AppVersion})"
                : $"Not enrolled (v{status.AppVersion})";
            _cloudLabel.Text = $"Cloud: {status.CloudState}";
            // A missing connection list counts as empty. Duplicate connection IDs would make
            // ToDictionary throw, and the refresh would then report the service as unavailable.
            _healthByConnection = (status.Connections ?? [])
                .ToDictionary(c => c.ConnectionId, StringComparer.Ordinal);

            if (!status.Enrolled)
            {
                // Unenrolled means no cloud list, so stale rows from an earlier enrolment are not
                // shown.
                _cloudRows = [];
                wizard = showWizardWhenUnenrolled;
            }
            else if (refreshCloudList)
            {
                _cloudRows = await Admin.ListCloudConnectionsAsync();
            }
            RenderConnections();
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                // Any failure resets the enrolled state, so Add and Sync are hidden or disabled
                // until a later refresh succeeds.
                _enrolled = false;
                _header.Subtitle = "Gateway service unavailable.";
                _cloudLabel.Text = string.Empty;
                ShowError(GatewayIpcClient.UserMessage(ex));
                Program.Log.LogWarning("Status refresh failed: {Message}", ex.Message);
            }
        }
        finally
        {
            // This is cleared in finally, including on the early return after disposal, so a
            // failed or abandoned refresh never blocks all later ones.
            _refreshing = false;
            if (!IsDisposed) UpdateButtons();
        }

        // The wizard opens only after the finally block has cleared the flag. Its modal loop keeps
        // the timer running, and ticks during it must be able to refresh. Its own closing refresh
        // would also be dropped if the flag were still set.
        if (wizard) ShowWizard();
    }

    private void RenderConnections()
    {
        // The selection is restored by connection ID after the list is rebuilt. A row that has
        // gone away leaves nothing selected.
        string? selected = SelectedRow()?.ConnectionId;
        _connections.BeginUpdate();
        _connections.Items.Clear();
        foreach (CloudConnectionRow row in _cloudRows)
        {
            // A missing health entry shows as "never" and "unknown" rather than failing.
            _healthByConnection.TryGetValue(row.ConnectionId, out GatewayConnectionRow? health);
            ListViewItem item = new([
                NameOf(row),
                ConnectorNameOf(row),
                row.CompanyName is null ? "not configured" : row.CompanyName,
                health?.LastSyncUtc?.ToLocalTime().ToString("g") ?? "never",
                health?.Health ?? "unknown",
            ])
            {
                Tag = row,
                Selected = row.ConnectionId == selected,
            };
            _connections.Items.Add(item);
        }
        _connections.EndUpdate();

        bool empty = _cloudRows.Count == 0;
        _emptyLabel.Visible = empty;
        _connections.Visible = !empty;
        // For example, 1 gives "1 connection" and 0 or 2 give "0 connections" and "2 connections".
        _cardHeader.TrailingText = _cloudRows.Count + (_cloudRows.Count == 1 ? " connection" : " connections");
    }

    private void UpdateButtons()
    {
        _enrolButton.Visible = _admin is not null && !_enrolled;
        _addButton.Visible = _enrolled;
        _syncButton.Enabled = _enrolled;
        CloudConnectionRow? row = SelectedRow();
        // Configure needs a settings UI in this build for the row's connector type. Remove works
        // for any row.
        _configureButton.Enabled = row is not null && SettingsUiFor(row.ConnectorType) is not null;
        _removeButton.Enabled = row is not null;
    }

    private async void ShowWizard()
    {
        using EnrolmentWizardForm wizard = new(() => Admin, null);
        wizard.ShowDialog(this);
        await RefreshAllAsync(false); // The service reports the new Cloud URL, if any.
    }

    /// <summary>
    /// The "New" action: prompt for a name and a connector type, discover the companies via
    /// <see cref="IGatewayAdmin.ListCompaniesAsync"/>, then hand over to the chosen connector's
    /// settings dialog, which creates the connection on save and links the chosen company. A
    /// failure is shown with its reason.
    /// </summary>
    private async void OnAddConnection(object? sender, EventArgs e)
    {
        try
        {
            // The service's live manifest lists the installed connectors.
            ConnectorInfo[] connectors = await Admin.ListConnectorsAsync();
            CompanyRow[] companies = await Admin.ListCompaniesAsync();
            using AddConnectionDialog dialog = new(connectors, companies);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            IConnectorSettingsUi? settingsUi = SettingsUiFor(dialog.ConnectorType);
            // An unknown connector type returns quietly after the dialog has been confirmed, and
            // nothing is created.
            if (settingsUi is null) return; // Nothing this build knows how to configure; Configure shows the same.

            // Nothing is saved until the user confirms. The empty connection ID stands for
            // "create the connection now".
            ConnectionSettingsContext ctx = new(
                ConnectionId: "",
                DisplayName: dialog.DisplayName,
                async (string settingsJson, CancellationToken _) =>
                {
                    CreateConnectionResult result = await Admin.CreateConnectionAsync(
                        new CreateConnectionPayload(
                            dialog.ConnectorType, dialog.DisplayName,
                            dialog.CompanyId, dialog.NewCompanyName, settingsJson));
                    if (!result.Created)
                    {
                        // Nothing was created: fail the save with the service's reason so the user
                        // is told, instead of a confusing "success".
                        throw new InvalidOperationException(result.Message);
                    }
                    Program.Log.LogInformation("Created connection {ConnectionId}.", result.ConnectionId);
                    return result.Message + " Linked to company '" + result.CompanyName + "'.";
                });
            using ConnectionSettingsHostForm host = new(null, dialog.DisplayName, dialog.ConnectorType,
                settingsUi.CreateSettingsControl(ctx), () => Admin);
            host.ShowDialog(this);
            await RefreshAllAsync(false);
        }
        catch (Exception ex)
        {
            ShowError(GatewayIpcClient.UserMessage(ex));
        }
    }

    private void OnConfigure(object? sender, EventArgs e)
    {
        CloudConnectionRow? row = SelectedRow();
        if (row is null) return;
        OpenSettings(row.ConnectionId, row.DisplayName, row.ConnectorType);
        // The host dialog is modal, so this refresh only starts after it closes. The refresh is
        // not awaited, and its own catch handles any failure.
        _ = RefreshAllAsync(false); // Connection display settings may have changed.
    }

    /// <summary>
    /// Opens the host with the chosen connector's own settings control: the host supplies the
    /// Save/Cancel chrome and the <see cref="ConnectionSettingsContext"/>; the control supplies
    /// the connector-specific settings. Saving goes through the <see cref="IGatewayAdmin"/>.
    /// </summary>
    private void OpenSettings(string connectionId, string displayName, string connectorType)
    {
        IConnectorSettingsUi? ui = SettingsUiFor(connectorType);
        // A type with no UI opens nothing. UpdateButtons keeps Configure disabled for such rows,
        // but a double-click still reaches this point.
        if (ui is null) return;
        ConnectionSettingsContext ctx = new(connectionId, displayName,
            async (string settingsJson, CancellationToken _) =>
            {
                SetConnectionSettingsResult saved = await Admin.SetConnectionSettingsAsync(
                    new SetConnectionSettingsPayload(connectionId, settingsJson, connectorType));
                // A save that was refused becomes an exception, so the host can show the reason.
                if (!saved.Saved) throw new InvalidOperationException(saved.Message);
                return saved.Message;
            });
        using ConnectionSettingsHostForm host = new(connectionId, displayName, connectorType,
            ui.CreateSettingsControl(ctx), () => Admin);
        host.ShowDialog(this);
    }

    private async void OnRemove(object? sender, EventArgs e)
    {
        CloudConnectionRow? row = SelectedRow();
        if (row is null) return;
        if (QuaberiaMessageBox.Show(this,
                $"Remove connection '{NameOf(row)}'? Its local settings and projections are deleted too.",
                AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            await Admin.DeleteConnectionAsync(new DeleteConnectionPayload(row.ConnectionId));
            Program.Log.LogInformation("Deleted connection {ConnectionId}.", row.ConnectionId);
            // The refresh runs only after a successful delete. A failure leaves the list as it
            // was, with the error shown.
            await RefreshAllAsync(false);
        }
        catch (Exception ex)
        {
            ShowError(GatewayIpcClient.UserMessage(ex));
        }
    }

    private async void OnSync(object? sender, EventArgs e)
    {
        try
        {
            await Admin.TriggerSyncAsync();
            ClearError();
        }
        catch (Exception ex)
        {
            ShowError(GatewayIpcClient.UserMessage(ex));
        }
    }

    private async void OnUnenrol(object? sender, EventArgs e)
    {
        if (QuaberiaMessageBox.Show(this,
                "Unenrol this machine? The gateway will stop serving queries until it is enrolled again.",
                AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            await Admin.UnenrolAsync();
            await RefreshAllAsync(false);
        }
        catch (Exception ex)
        {
            ShowError(GatewayIpcClient.UserMessage(ex));
        }
    }

    private void OnAbout(object? sender, EventArgs e)
    {
        QuaberiaMessageBox.Show(
            $"{AppTitle}\r\nVersion: {Application.ProductVersion}\r\nData directory: {System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quaberia.Insights.Gateway")}\r\nApp logs: {Program.LogDirectory}\r\nPortal: {Program.Config.CloudBaseUrl}",
            "About Quaberia Insights Gateway", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>The desk's display name for a cloud row; falls back to the connector's name
    /// while a connection has no name yet.</summary>
    private static string NameOf(CloudConnectionRow row) =>
        row.DisplayName.Length > 0 ? row.DisplayName
        : ConnectorNameOf(row);

    /// <summary>The connector's display name, falling back to the type string when the row
    /// carries no connector name.</summary>
    private static string ConnectorNameOf(CloudConnectionRow row) =>
        row.ConnectorName.Length > 0 ? row.ConnectorName : row.ConnectorType;

    /// <summary>
    /// This needs exactly one selected item. It returns null when nothing is selected, or when the
    /// tag is not a cloud row.
    /// </summary>
    private CloudConnectionRow? SelectedRow() =>
        _connections.SelectedItems.Count == 1 ? _connections.SelectedItems[0].Tag as CloudConnectionRow : null;

    /// <summary>The settings dialog plug-in for a connection's connector type, or <c>null</c> when
    /// this build has no UI knowledge of that type.</summary>
    private static IConnectorSettingsUi? SettingsUiFor(string connectorType) =>
        SettingsUis.FirstOrDefault(ui => string.Equals(ui.ConnectorType, connectorType, StringComparison.OrdinalIgnoreCase));

    private void OnClosed(object? sender, FormClosedEventArgs e)
    {
        _timer.Dispose();
        // The form is already closed, so this blocks the UI thread until the channel has shut
        // down, and no callback can arrive at a form that is being disposed.
        _connection?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
