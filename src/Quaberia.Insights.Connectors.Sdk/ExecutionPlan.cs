/*
 * Three-valued plan choice with fixed numbers: live, projection, stale projection.
 */
namespace Quaberia.Insights.Connectors.Sdk;

public enum ExecutionPlan
{
    Live = 0,
    Projection = 1,
    ProjectionStale = 2,
}
