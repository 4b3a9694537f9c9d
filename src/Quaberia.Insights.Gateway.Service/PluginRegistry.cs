using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Gateway.Service;

/// <summary>
/// The connectors DI-registered for this gateway - enumerable and
/// resolvable by connector type. Only Sage 50 UK is registered.
/// </summary>
public sealed class PluginRegistry
{
    private readonly Dictionary<string, IConnectorPlugin> _byType;

    public PluginRegistry(IEnumerable<IConnectorPlugin> plugins)
    {
        // Two plugins with the same connector type, in any casing, make ToDictionary throw at
        // construction.
        _byType = plugins.ToDictionary(p => p.Manifest.ConnectorType, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for an unknown type; lookups ignore case.
    /// </summary>
    public IConnectorPlugin? Find(string connectorType) => _byType.GetValueOrDefault(connectorType);

    public IReadOnlyCollection<IConnectorPlugin> All => _byType.Values;
}
