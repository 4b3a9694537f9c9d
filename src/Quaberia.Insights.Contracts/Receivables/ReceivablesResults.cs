/*
 * Declares the JSON result records for receivables reports. Each list record pairs its rows with a
 * Page value, and JsonPropertyName fixes each property's snake_case wire name, whatever the C#
 * property is called.
 */
using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Receivables;

public sealed record AgedBalanceList(
    [property: JsonPropertyName("rows")] IReadOnlyList<AgedBalanceRow> Rows,
    [property: JsonPropertyName("page")] Page Page);

/// <summary>
/// A period runs from PeriodStart up to but not including PeriodEndExclusive, so consecutive
/// periods share a boundary date without counting it twice. Both dates are kept as plain strings.
/// </summary>
public sealed record TurnoverRow(
    [property: JsonPropertyName("period_start")] string PeriodStart,
    [property: JsonPropertyName("period_end_exclusive")] string PeriodEndExclusive,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionValue> Dimensions,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("net_invoiced")] DualAmount NetInvoiced,
    [property: JsonPropertyName("tax")] DualAmount Tax,
    [property: JsonPropertyName("gross_invoiced")] DualAmount GrossInvoiced,
    [property: JsonPropertyName("invoice_count")] int InvoiceCount,
    [property: JsonPropertyName("credit_note_count")] int CreditNoteCount);

public sealed record TurnoverList(
    [property: JsonPropertyName("rows")] IReadOnlyList<TurnoverRow> Rows,
    [property: JsonPropertyName("page")] Page Page);
