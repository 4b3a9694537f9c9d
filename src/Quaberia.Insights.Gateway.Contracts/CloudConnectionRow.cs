namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>
/// One connection of an enrolled gateway, as seen by the central cloud
/// via the most recently reported connection state.
/// </summary>
public sealed record CloudConnectionRow(
    string ConnectionId,
    string ConnectorType,
    string ConnectorName,
    string DisplayName,
    string Status,
    string CompanyId,
    string CompanyName);
