using System.Windows.Forms;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// A connector that needs a settings UI declares one here, keyed by connector_type, and the agent's Connections
/// form picks it up off of whatever connectors the loader discovered. Split off from IConnectorPlugin so the
/// backend's connectors share this same code compile the agent's does without dragging WinForms into Linux —
/// the loader degrades gracefully (discovers but ignores IConnectorSettingsUi implementations) when its host
/// doesn't run a WinForms UI.
/// </summary>
public interface IConnectorSettingsUi
{
    /// <summary>
    /// This must match the connector_type the loader discovered, since the Connections form pairs
    /// the settings control with the connector by this key.
    /// </summary>
    string ConnectorType { get; }
    /// <summary>
    /// Called only on hosts running a WinForms UI; the returned control is hosted by the agent's
    /// Connections form.
    /// </summary>
    Control CreateSettingsControl(ConnectionSettingsContext context);
}
