using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.Service.Planner;

/// <summary>
/// Applies the <b>cloud-issued</b> execution policy to the state of things right now, producing
/// one <see cref="ExecutionPlan"/> per query.
///
/// <para><b>Auditable:</b> the choice is a pure function of
/// (<c>ExecutionPolicy</c>, projection age, staleness bound, liveness), so "why did this query hit
/// the ERP?" always has an answer derived from the cloud's own policy.</para>
///
/// <para>The plan describes the <i>whole query</i>, not one table.</para>
/// </summary>
public static class QueryPlanner
{
    /// <exception cref="PluginQueryException">
    /// When no permitted path is currently available, or the policy is unknown.
    /// </exception>
    public static ExecutionPlan Plan(
        GatewayQueryPolicy policy,
        DateTime? lastSyncUtc,
        bool liveAvailable,
        DateTime nowUtc)
    {
        var projectionFresh = lastSyncUtc is { } at
            && (nowUtc - at).TotalSeconds <= policy.MaximumProjectionAgeSeconds;

        return policy.ExecutionPolicy switch
        {
            "RequireLive" => liveAvailable ? ExecutionPlan.Live : throw Unavailable(),

            "PreferProjection" when projectionFresh => ExecutionPlan.Projection,
            "PreferProjection" => liveAvailable ? ExecutionPlan.Live
                : (policy.AllowStaleWhenOffline && lastSyncUtc is not null) ? ExecutionPlan.ProjectionStale
                : throw Unavailable(),

            "ProjectionOnly" when projectionFresh => ExecutionPlan.Projection,
            "ProjectionOnly" when lastSyncUtc is not null => ExecutionPlan.ProjectionStale,
            "ProjectionOnly" => throw Unavailable(),

            "LiveWithProjectionFallback" when liveAvailable => ExecutionPlan.Live,
            "LiveWithProjectionFallback" when projectionFresh => ExecutionPlan.Projection,
            "LiveWithProjectionFallback" when policy.AllowStaleWhenOffline && lastSyncUtc is not null => ExecutionPlan.ProjectionStale,
            "LiveWithProjectionFallback" => throw Unavailable(),

            _ => throw new PluginQueryException("query_not_supported",
                $"Unknown execution policy '{policy.ExecutionPolicy}'."),
        };
    }

    private static PluginQueryException Unavailable() =>
        new("connector_unavailable", "No execution path is currently available for this query.");
}
