using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// How a numeric value was computed, naming the applied definition and policies.
/// </summary>
/// <param name="Method">exact | estimated | snapshot | reconstructed | partial_window | unavailable.</param>
/// <param name="DefinitionCode">Governed definition anchor, e.g. "cost_per_kudu_mile"; null when none applies.</param>
/// <param name="DefinitionVersion">Pinned snapshot version string the value was read under.</param>
/// <param name="PolicyId">Applied disclosure/splitting/threshold rule, e.g. "rebate_index_normalisation"; null when none.</param>
/// <param name="Notes">Human-readable computation notes.</param>
/// <param name="AppliedPolicyIds">Ordered list of policy ids applied to this value (may be empty).</param>
public sealed record Calculation(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("definition_code")] string? DefinitionCode,
    [property: JsonPropertyName("definition_version")] string DefinitionVersion,
    [property: JsonPropertyName("policy_id")] string? PolicyId,
    [property: JsonPropertyName("notes")] IReadOnlyList<string> Notes,
    [property: JsonPropertyName("applied_policy_ids")] IReadOnlyList<string> AppliedPolicyIds
);
