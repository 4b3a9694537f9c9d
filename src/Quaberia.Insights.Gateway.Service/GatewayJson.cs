using System.Text.Json;

namespace Quaberia.Insights.Gateway.Service;

/// <summary>
/// One serializer configuration for everything crossing the desktop and cloud wires.
/// </summary>
public static class GatewayJson
{
    /// <summary>Web defaults: camelCase properties, case-insensitive binding.</summary>
    public static readonly JsonSerializerOptions Options = JsonSerializerOptions.Web;
}
