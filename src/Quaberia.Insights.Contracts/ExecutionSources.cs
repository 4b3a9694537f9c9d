/*
 * Three execution_source values separate a query served by the live connector from one served by
 * the local projection, with a third value for a stale projection.
 */
namespace Quaberia.Insights.Contracts;

/// <summary>Selected <c>source.query</c> <c>execution_source</c> values.</summary>
public static class ExecutionSources
{
    public const string LiveConnector = "live_connector";
    public const string LocalProjection = "local_projection";
    public const string LocalProjectionStale = "local_projection_stale";
}
