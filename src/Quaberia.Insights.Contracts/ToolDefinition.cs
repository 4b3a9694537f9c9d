namespace Quaberia.Insights.Contracts;

/// <summary>
/// One entry of the curated catalogue.  Declares everything the
/// orchestrator layer needs about a tool: the stable <c>tool_id</c>, its group, its
/// status, and its row / byte / time bounds.  The orchestrator layer builds its own
/// <c>ToolFunctionDeclaration</c> / system-instruction text from these entries (the description text
/// emitted for the model comes from this same definition, so the catalogue and the prompt no
/// longer drift apart).
/// </summary>
public sealed record ToolDefinition(
    string ToolId,
    string ToolGroup,
    ToolStatus Status,
    int MaxRows,
    int MaxResultBytes,
    TimeSpan InteractiveDeadline,
    string Description);
