using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Catalog;

/// <summary>
/// <c>quaberia.insights.price.v1</c> — a price list entry.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="UnitPrice"/> is <strong>not tax-normalized</strong>. Callers must route it through
/// the reporting-layer tax policy before using it in revenue analysis.
/// </para>
/// <para>
/// Each price row is one (product, price list, quantity threshold) tuple, so the same
/// <c>(product, price_list)</c> pair can appear multiple times with different minimum quantities. Quaberia
/// surfaces every row and does not reduce to a single "current" price.
/// </para>
/// </remarks>
/// <param name="Id"> Stable external identifier. </param>
/// <param name="Source"> Provenance of this snapshot. </param>
/// <param name="UpdatedAt"> When TaxMate last changed this row. </param>
/// <param name="Product"> The product this price applies to. </param>
/// <param name="PriceList"> The price list this price belongs to. </param>
/// <param name="UnitPrice"> The price at this quantity threshold. Not tax-normalized. </param>
/// <param name="MinimumQuantity"> The quantity threshold. </param>
/// <param name="ValidFrom"> First effective day of this price. Ledger date, no time, no timezone. </param>
/// <param name="ValidToExclusive"> First day this price no longer applies. Ledger date, no time, no timezone. </param>
/// <param name="TaxInclusive">
/// Whether <see cref="UnitPrice"/> includes tax. <see langword="null"/> when TaxMate stored no value.
/// Not a directive to normalise — the reporting layer decides what to do with this.
/// </param>
public sealed record Price(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("product")] EntityRef Product,
    [property: JsonPropertyName("price_list")] EntityRef PriceList,
    [property: JsonPropertyName("unit_price")] Money UnitPrice,
    [property: JsonPropertyName("minimum_quantity")] Quantity MinimumQuantity,
    [property: JsonPropertyName("valid_from")] string? ValidFrom,
    [property: JsonPropertyName("valid_to_exclusive")] string? ValidToExclusive,
    [property: JsonPropertyName("tax_inclusive")] bool? TaxInclusive);
