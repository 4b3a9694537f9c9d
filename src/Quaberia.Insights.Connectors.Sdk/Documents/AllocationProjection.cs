namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// A normalized view of one allocation from a host-owned money application — a payment settling a
/// document, or a direct document against document (credit note to invoice, advance to expense,
/// receipt to invoice). Money settlement only; this never includes an asset allocation, a stock
/// batch allocation, a cost allocation, or another kind of reservation (<c>DOC-INTEGRATION.md</c>
/// §7.10).
///
/// A host exposes this through a <see cref="PaymentDocumentCapability.Allocations"/> handler. The
/// host owns the application lifecycle — the host creates an allocation with a different command
/// than initial posting to respect its own guard rails, so this SDK never creates or mutates one.
/// </summary>
/// <param name="Id">The host's stable ID for the allocation.</param>
/// <param name="EntityType">
/// The host's stable identity prefix for the allocation itself, used to build the durable flow-edge
/// source/target reference (<c>DOC-INTEGRATION.md</c> §5.1) — not the payment's or the document's.
/// </param>
/// <param name="SourceId">
/// The host's business ID for the allocation — the application's own number, not Insights numbering,
/// distinct from the per-version stable identity (<c>DOC-INTEGRATION.md</c> §5.8).
/// </param>
/// <param name="Direction"><c>received</c>, <c>paid</c>, <c>applied</c>, or <c>refund</c> (<c>DOC-INTEGRATION.md</c> §4.5).</param>
/// <param name="PaymentId">The host's stable ID of the payment/advance (or, for a direct application, the source document).</param>
/// <param name="PaymentEntityType">The payment's stable identity prefix.</param>
/// <param name="PaymentLabel">The payment's readable number, for display.</param>
/// <param name="DocumentId">The host's stable ID of the document being settled (or the target document, for a direct application).</param>
/// <param name="DocumentEntityType">The document's stable identity prefix.</param>
/// <param name="DocumentLabel">The document's readable number, for display.</param>
/// <param name="AllocationDate">The business date of the application (<c>DOC-INTEGRATION.md</c> §5.3).</param>
/// <param name="Currency">The currency of <paramref name="Amount"/>.</param>
/// <param name="BaseCurrency">The comparison currency <paramref name="AmountBase"/> is expressed in (<c>DOC-INTEGRATION.md</c> §5.13).</param>
/// <param name="ExchangeRate">
/// The <c>Foreign → base</c> rate captured when the allocation was created (<c>DOC-INTEGRATION.md</c>
/// §5.13).
/// </param>
/// <param name="Amount">The allocated amount, in the host's own sign.</param>
/// <param name="AmountBase"><paramref name="Amount"/> converted into <paramref name="BaseCurrency"/>.</param>
/// <param name="Reversed">Whether the application has been reversed and no longer stands.</param>
/// <param name="UpdatedUtc">The host's last-change marker, when it has one.</param>
public sealed record AllocationProjection(
    string Id,
    string EntityType,
    string SourceId,
    string Direction,
    string PaymentId,
    string PaymentEntityType,
    string PaymentLabel,
    string DocumentId,
    string DocumentEntityType,
    string DocumentLabel,
    DateOnly AllocationDate,
    string Currency,
    string BaseCurrency,
    decimal ExchangeRate,
    decimal Amount,
    decimal AmountBase,
    bool Reversed,
    DateTime? UpdatedUtc) : ProjectionRecord;
