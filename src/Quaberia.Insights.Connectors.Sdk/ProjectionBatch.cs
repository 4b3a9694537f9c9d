namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>A family's incremental-extraction position.</summary>
public sealed record SyncCursor(string Value);

/// <summary>One extraction batch of <see cref="ProjectionRecord"/> for a family. <c>NextCursor</c> is the position to resume
/// from.</summary>
public sealed record ProjectionBatch(string Family, IReadOnlyList<ProjectionRecord> Rows, SyncCursor NextCursor);
