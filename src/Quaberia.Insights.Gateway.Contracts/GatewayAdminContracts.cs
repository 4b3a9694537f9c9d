using System.Collections.Generic;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>One company the gateway knows, for the settings editor's company list.</summary>
public sealed record CompanyRow(string CompanyId, string Name);

/// <summary>One loaded connector, as the connector catalogue lists it.</summary>
public sealed record ConnectorInfo(string ConnectorType, string DisplayName, string ConnectorVersion);

/// <summary>One connection's editable settings document; ConnectorType is given for a connection not yet known locally.</summary>
public sealed record SetConnectionSettingsPayload(string ConnectionId, string SettingsJson, string? ConnectorType = null);

/// <summary>Whether the settings were tested and saved; Message says why not, or what the test found.</summary>
public sealed record SetConnectionSettingsResult(bool Saved, string Message);

/// <summary>
/// The gateway-local query-sync settings: the user's default (null when none is set), per-connection
/// overrides, the default in force and the installed default.
/// </summary>
public sealed record GetSyncSettingsResult(
    int? DefaultSyncIntervalSeconds,
    IReadOnlyDictionary<string, int> ConnectionOverrides,
    int EffectiveDefaultSeconds,
    int InstalledDefaultSeconds);

/// <summary>Replaces the gateway-local query-sync settings; a null default goes back to the installed one.</summary>
public sealed record SetSyncSettingsPayload(
    int? DefaultSyncIntervalSeconds,
    IReadOnlyDictionary<string, int>? ConnectionOverrides);
