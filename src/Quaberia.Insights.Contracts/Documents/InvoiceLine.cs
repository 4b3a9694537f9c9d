/*
 * Defines an immutable record for one invoice line. It refers to its invoice and, optionally, to a
 * product and an account, and it carries a quantity, a unit price and optional discount, net, tax
 * and gross amounts in DualAmount form. JsonPropertyName attributes set the snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Documents;

/// <summary>
/// LineNumber is a non-nullable int, so a JSON payload without a line_number key deserializes it as
/// zero rather than null.
/// </summary>
public sealed record InvoiceLine(
    [property: JsonPropertyName("id")]          string Id,
    [property: JsonPropertyName("source")]      SourceRef Source,
    [property: JsonPropertyName("updated_at")]  DateTime? UpdatedAt,
    [property: JsonPropertyName("invoice")]     EntityRef Invoice,
    [property: JsonPropertyName("line_number")] int LineNumber,
    [property: JsonPropertyName("product")]     EntityRef? Product,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("quantity")]    Quantity Quantity,
    [property: JsonPropertyName("unit_price")]  DualAmount UnitPrice,
    [property: JsonPropertyName("discount")]    DualAmount? Discount,
    [property: JsonPropertyName("net")]         DualAmount? Net,
    [property: JsonPropertyName("tax")]         DualAmount? Tax,
    [property: JsonPropertyName("gross")]       DualAmount? Gross,
    [property: JsonPropertyName("account")]     EntityRef? Account,
    [property: JsonPropertyName("tax_code")]    string? TaxCode);
