/*
 * Holds one document line as an immutable positional record, carrying its DocumentId and
 * LineNumber, with each price, discount, net and tax figure paired with a Base counterpart.
 */
using System;

namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// Two instances are equal when every positional value and the inherited ProjectionRecord state
/// match; among the amounts, only Discount and DiscountBase may be null.
/// </summary>
public sealed record DocumentLineProjection(
    string Id,
    string EntityType,
    string SourceId,
    string Direction,
    string DocumentId,
    int LineNumber,
    string? ProductId,
    string? ProductLabel,
    string? Description,
    decimal Quantity,
    string? Unit,
    decimal UnitPrice,
    decimal UnitPriceBase,
    decimal? Discount,
    decimal? DiscountBase,
    decimal Net,
    decimal NetBase,
    decimal Tax,
    decimal TaxBase,
    string? AccountId,
    string? AccountLabel,
    string? DepartmentId,
    string? DepartmentLabel,
    string? TaxCode,
    DateTime? UpdatedUtc) : ProjectionRecord;
