using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

/// <summary>
/// One resolved dimension value: the governed <paramref name="Code"/> plus the
/// external <paramref name="Value"/> and its display <paramref name="Label"/>.
/// </summary>
/// <param name="Code"> Dimension code, e.g. <c>warehouse</c> or <c>stage</c>. </param>
/// <param name="Value"> Stable external identifier for the dimension member. </param>
/// <param name="Label"> Human-readable label for the dimension member. </param>
public sealed record DimensionValue(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("label")] string? Label = null);
