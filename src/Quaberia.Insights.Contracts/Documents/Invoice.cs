using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

/// <summary>
/// Invoice summary — canonical <c>Invoice</c>. Slim <c>by_id</c>
/// (same shape as the future forest <c>GET /invoices/:id</c>). <c>source</c> is the
/// true provenance; <c>party</c> is the customer or supplier per <c>direction</c>; the header
/// <c>status</c> is server-derived. Detail lines / payments are the Assistant's.
/// </summary>
public sealed record Invoice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("number")] string? Number,
    [property: JsonPropertyName("reference")] string? Reference,
    [property: JsonPropertyName("party")] EntityRef Party,
    [property: JsonPropertyName("direction")] string? Direction,
    [property: JsonPropertyName("document_type")] string? DocumentType,
    [property: JsonPropertyName("issue_date")] string IssueDate,
    [property: JsonPropertyName("due_date")] string? DueDate,
    [property: JsonPropertyName("posted_date")] string? PostedDate,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string? SourceStatus,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("exchange_rate")] string ExchangeRate,
    [property: JsonPropertyName("net")] DualAmount Net,
    [property: JsonPropertyName("tax")] DualAmount Tax,
    [property: JsonPropertyName("gross")] DualAmount Gross,
    [property: JsonPropertyName("outstanding")] DualAmount Outstanding,
    [property: JsonPropertyName("order")] EntityRef? Order,
    [property: JsonPropertyName("line_count")] int? LineCount);

/// <summary>Paginated invoice list: <c>{ items: Invoice[], page: Page }</c> (cursor, opaque).</summary>
public sealed record InvoiceList(
    [property: JsonPropertyName("items")] IReadOnlyList<Invoice> Items,
    [property: JsonPropertyName("page")] Page Page);
