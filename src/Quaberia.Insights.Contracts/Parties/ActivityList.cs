/*
 * Serialises one page of Activity summaries as an items array beside page.
 */
namespace Quaberia.Insights.Contracts.Parties;

using System.Text.Json.Serialization;

public sealed record ActivityList(
    [property: JsonPropertyName("items")] IReadOnlyList<Activity> Items,
    [property: JsonPropertyName("page")] Page Page);
