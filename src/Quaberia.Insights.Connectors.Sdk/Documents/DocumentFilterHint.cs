namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// Narrows a <see cref="PaymentDocumentCapability.Documents"/> handler's result set for one
/// connector operation (<c>absorb.documents-for-source</c> or <c>absorb.documents-to</c>) — a payment
/// or a direct document application. Deliberately dumb: the SDK hands a connector whichever fields it
/// supplied and never decides what to do with one, exactly as <c>DimensionOption.FilterHint</c>
/// (<c>INSIGHTS-CONTRACT.md</c> 4.4.21) works for dimensions — the handler applies what it understands
/// and ignores the rest. <see cref="None"/> is the default for the unparameterized companion-panel
/// fetch, which asks for an unfiltered list of currently open documents (<c>DOC-INTEGRATION.md</c>
/// §7.9 rule 1) — <see cref="OpenOnly"/> is the one predicate an MVP handler is required to honor
/// (§11).
/// </summary>
/// <param name="Ids">An exact set of document IDs — the result contains exactly these documents.</param>
/// <param name="PartyIds">Restrict to documents carrying any of these host-owned party IDs.</param>
/// <param name="From">Inclusive lower bound on the document date (<c>DOC-INTEGRATION.md</c> §5.3) — optional, useful alongside <see cref="OpenOnly"/>.</param>
/// <param name="ToExclusive">Exclusive upper bound on the document date. Half-open, matching the sample's own window handling.</param>
/// <param name="OpenOnly">Only documents still awaiting an allocation (<c>DOC-INTEGRATION.md</c> §11).</param>
/// <param name="Statuses">Restrict to documents holding any of these host-owned status codes.</param>
public sealed record DocumentFilterHint(
    IReadOnlyList<string> Ids,
    IReadOnlyList<string> PartyIds,
    DateOnly? From,
    DateOnly? ToExclusive,
    bool OpenOnly,
    IReadOnlyList<string> Statuses)
{
    /// <summary>The default — no narrowing at all. Used by the unparameterized fetch.</summary>
    public static readonly DocumentFilterHint None = new(Ids: [], PartyIds: [], From: null, ToExclusive: null, OpenOnly: false, Statuses: []);
}
