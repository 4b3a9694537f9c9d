using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// Hosts a connector's own settings control. The control carries its Test, Save and Cancel; its
/// save awaits the <see cref="Quaberia.Insights.Connectors.Sdk.ConnectionSettingsContext"/> the
/// caller built, which makes the admin call (create for a new connection, else set settings), and
/// closes this form with OK once the service has taken it.
/// </summary>
internal sealed class ConnectionSettingsHostForm : QuaberiaDialog
{
    /// <param name="connectionId">The connection configured, or null for one still to be created.</param>
    /// <param name="admin">The service's admin surface; the control reaches it through the context's
    ///   save, which the caller bound to it, so the host itself makes no call.</param>
    public ConnectionSettingsHostForm(string? connectionId, string displayName, string connectorType,
        Control settings, Func<IGatewayAdmin> admin)
    {
        Text = (connectionId is null ? "New connection - " : "Configure - ") + displayName;
        Icon = Program.AppIcon;

        Panel header = new() { Dock = DockStyle.Top, Height = 72 };
        header.Controls.Add(new QuaberiaLabel { Text = displayName, TextStyle = QuaberiaTextStyle.Subtitle, AutoSize = true, Location = new Point(24, 12) });
        header.Controls.Add(new QuaberiaLabel
        {
            Text = connectionId is null ? $"New {connectorType} connection" : $"{connectorType} connection {connectionId}",
            TextStyle = QuaberiaTextStyle.Caption,
            AutoSize = true,
            Location = new Point(26, 44),
        });

        ClientSize = new Size(Math.Max(settings.Width, 440), settings.Height + header.Height);
        settings.Dock = DockStyle.Fill;
        Controls.Add(settings);
        Controls.Add(header);
    }
}
