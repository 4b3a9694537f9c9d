namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>A named query the gateway accepts, with the execution policy declared for it.</summary>
public sealed record GatewayQueryPolicy(
    string QueryId,
    string ExecutionPolicy,
    int MaximumProjectionAgeSeconds,
    bool AllowStaleWhenOffline,
    int MaximumRows,
    int MaximumResultBytes);
