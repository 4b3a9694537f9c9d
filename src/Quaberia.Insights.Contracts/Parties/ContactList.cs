/*
 * Serialises one page of Contact records as an items array beside page.
 */
namespace Quaberia.Insights.Contracts.Parties;

using System.Text.Json.Serialization;

public sealed record ContactList(
    [property: JsonPropertyName("items")] IReadOnlyList<Contact> Items,
    [property: JsonPropertyName("page")] Page Page);
