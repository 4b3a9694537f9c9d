using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// Inherits every IConnectorPlugin member, so a gateway connector still supplies a manifest, a
/// query path, health and a fetcher.
/// </summary>
public interface IGatewayConnectorPlugin : IConnectorPlugin
{
    // Gateway connectors go Status.Planned → Online via the in-form "Test connection" button: the agent posts
    // the unsaved settings-form fields as-is and the plugin calls the vendor's own cheapest authenticated read
    // (Dynamics: GET /data/Currencies?$top=1 against the live D365 OData tenant — not "the scheduled pull", which
    // goes through the backend's server-direct bearer client, not the agent's HTTP gateway). Deliberately leaves
    // the persisted <see cref="ConnectorStatus"/> untouched (never its whole-row upsert engine — that'd clobber
    // settings_json with whatever's shown in the form). Distinct from CheckHealthAsync, which reads the persisted
    // status for the Connections tab's load-time refresh (that read path is what prevented the Save button's
    // status update from ever surviving long enough to be seen until it was fixed separately).
    Task<ConnectionHealth> TestSettingsAsync(string settingsJson, CancellationToken ct);
}
