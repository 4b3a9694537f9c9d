/*
 * Holds one page of allocations plus its paging data, under the JSON keys items and page.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

public sealed record AllocationList(
    [property: JsonPropertyName("items")] IReadOnlyList<Allocation> Items,
    [property: JsonPropertyName("page")]  Page Page);
