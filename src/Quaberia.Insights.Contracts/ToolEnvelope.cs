/*
 * Holds the tool envelope's schema version string as a single constant.
 */
namespace Quaberia.Insights.Contracts;

public static class ToolEnvelope
{
    public const string SchemaVersion = "0.1.0";
}
