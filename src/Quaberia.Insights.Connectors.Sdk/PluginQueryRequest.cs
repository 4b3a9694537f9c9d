using System.Text.Json;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>A plan-scoped projection read.</summary>
public sealed record PluginQueryRequest(
    string ConnectionId,
    string QueryId,
    JsonElement Arguments,
    ExecutionPlan Plan,
    int MaximumRows,
    int MaximumResultBytes);
