using System;

namespace Quaberia.Insights.Connectors.Sdk.Documents
{
    /// <summary>
    /// Normalised document projection — one record per commercial document
    /// (invoice, bill, delivery note, quote, order, etc.), regardless of
    /// source system or document type.
    ///
    /// <para>
    /// <b>Multi-currency.</b> Every monetary value is in the document's
    /// transaction <see cref="Currency"/>; the company base currency
    /// equivalents (<c>*Base</c>) are derived at ingest using the connector's
    /// <see cref="ICurrencyResolver"/> and the document's exchange rate. The
    /// callosum card and reconciliation views consume <c>*Base</c>; chart and
    /// cash columns consume the natural-currency values.
    /// </para>
    ///
    /// <para>
    /// <b>Status as discriminator.</b> <see cref="Status"/> is normalised at
    /// ingest from the source-native value (open/posted/void/cancelled/etc.)
    /// and is the primary filter for windowed aggregates. Source-native
    /// values are preserved in <see cref="SourceStatus"/> for debugging and
    /// per-source analytics.
    /// </para>
    ///
    /// <para>
    /// <b>Outstanding balance.</b> <see cref="Outstanding"/> is the amount
    /// still owed (positive) or repayable (negative for S/I credit notes).
    /// Drives the "Outstanding amount" widget and the "customers with
    /// outstanding balance" count. Always in the document's natural currency.
    /// </para>
    /// </summary>
    /// <param name="EntityType">"document".</param>
    /// <param name="Direction">"receivable" or "payable". Drop-down filter default.</param>
    /// <param name="Number">Source-system document number, e.g. "INV-2025-001".</param>
    /// <param name="PartyId">FK to <c>PartyProjection.Id</c>.</param>
    /// <param name="PartyName">
    /// Denormalised party display name (customer / supplier / ship-to).
    /// Avoids a join on every grid row in the documents list.
    /// </param>
    /// <param name="DocumentType">
    /// Document type discriminator. Mapped per source at ingest.
    /// Sage 50: 0=Sales Invoice, 1=Sales Credit, 2=Purchase Invoice,
    /// 3=Purchase Credit, 4=Delivery, 5=Sales Order, 6=Purchase Order.
    /// </param>
    /// <param name="IssueDate">Document issue date (<c>TRANSACTION_DATE</c> in Sage).</param>
    /// <param name="DueDate">Payment due date, if applicable. Drives AR aging.</param>
    /// <param name="PostedDate">
    /// Posting date — when the document hit the ledger. Often differs from
    /// the issue date (back-dated entries, period-end postings).
    /// Note: Sage 50's "Date Updated" field is a system metadata change
    /// timestamp, NOT the posting date — projections use
    /// <c>TAXABLE_SUPPLY_DATE</c> for purchase docs and a target extension
    /// field for sales docs (resolved at adapter init).
    /// </param>
    /// <param name="Status">
    /// Normalised status from the connector's status table:
    /// "open" / "posted" / "void" / "cancelled" / "future" / "draft".
    /// Aggregates filter on this so business rules stay source-agnostic.
    /// </param>
    /// <param name="SourceStatus">
    /// Source-native status value, preserved verbatim. Useful for
    /// connector diagnostics; never used by SDK aggregates.
    /// </param>
    /// <param name="Currency">ISO-4217 transaction currency, e.g. "GBP" | "USD" | "EUR".</param>
    /// <param name="BaseCurrency">
    /// Company base currency at the time this run executed. Always
    /// populated — if the source has no FX framework, this matches
    /// the transaction currency and the exchange rate is 1.0.
    /// </param>
    /// <param name="ExchangeRate">
    /// Document exchange rate, <c>transactionCurrency → baseCurrency</c>.
    /// Resolution order: stored on document line (Sage <c>CURRENCY_EXCHANGE_FACTOR</c>)
    /// → snapshot from <c>ICurrencyResolver</c> at ingest → 1.0 if same
    /// currency.
    /// </param>
    /// <param name="Net">Net amount before tax (subtotal), in the transaction currency.</param>
    /// <param name="NetBase">
    /// Net amount converted to the base currency at this document's
    /// exchange rate. Used by sums that may straddle multiple document
    /// currencies.
    /// </param>
    /// <param name="Tax">Tax amount, in the transaction currency.</param>
    /// <param name="TaxBase">Tax amount, in the base currency.</param>
    /// <param name="Gross">Gross total (net + tax), in the transaction currency.</param>
    /// <param name="GrossBase">Gross total, in the base currency.</param>
    /// <param name="Outstanding">Outstanding balance, in the transaction currency.</param>
    /// <param name="OutstandingBase">Outstanding balance, in the base currency.</param>
    /// <param name="OrderId">
    /// Source order ID this document was converted from, if applicable.
    /// Lets the documents widget show "Order #SO-2025-220 → Invoice #INV-2025-001"
    /// without a separate orders query.
    /// </param>
    /// <param name="LineCount">Count of order lines + description lines on this document.</param>
    public sealed record DocumentProjection(
        string Id,
        string EntityType,
        string SourceId,
        string Direction,
        string Number,
        string PartyId,
        string PartyName,
        string DocumentType,
        DateOnly IssueDate,
        DateOnly? DueDate,
        DateOnly? PostedDate,
        string Status,
        string SourceStatus,
        string Currency,
        string BaseCurrency,
        decimal ExchangeRate,
        decimal Net,
        decimal NetBase,
        decimal Tax,
        decimal TaxBase,
        decimal Gross,
        decimal GrossBase,
        decimal Outstanding,
        decimal OutstandingBase,
        string? OrderId,
        int? LineCount,
        DateTime? UpdatedUtc,
        string? Reference = null,
        bool LedgerAmended = false) : ProjectionRecord;
}
