namespace Quaberia.Insights.Contracts;

/// <summary>Selected <c>type</c> prefix values. A connector with type <c>demo_&lt;system&gt;</c> is deterministic local demo data, never live system truth.</summary>
public static class ConnectorTypes
{
    /// <summary>
    /// Match this prefix on the connector type to keep demo data from being reported as live
    /// results.
    /// </summary>
    public const string DemoPrefix = "demo_";
}
