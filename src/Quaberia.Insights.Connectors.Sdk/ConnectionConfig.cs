namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// One configured connection as a plugin sees it: the gateway's connection row with the
/// connector's own settings JSON inlined (null while nothing has been configured).
/// </summary>
public sealed record ConnectionConfig(
    string ConnectionId,
    string CompanyId,
    string ConnectorType,
    string DisplayName,
    string? SettingsJson);
