/*
 * Declares an empty abstract record that serves as a base type for projection records.
 */
namespace Quaberia.Insights.Connectors.Sdk;

public abstract record ProjectionRecord;
