/*
 * Holds one page of invoice lines plus its paging data, under the JSON keys items and page.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

public sealed record InvoiceLineList(
    [property: JsonPropertyName("items")] IReadOnlyList<InvoiceLine> Items,
    [property: JsonPropertyName("page")]  Page Page);
