namespace Quaberia.Insights.Contracts.Documents;

/// <summary>
/// Enumerated values for the <c>document_type</c> contract field.
/// Quaberia normalises the TaxMate document row into one of these.
/// </summary>
public static class DocumentTypes
{
    /// <summary> A sales invoice. Contributes to revenue. </summary>
    public const string Invoice = "invoice";

    /// <summary> A credit note. Reduces revenue; never counted as an invoice. </summary>
    public const string CreditNote = "credit_note";

    /// <summary> All valid document types, in a stable order. </summary>
    public static readonly IReadOnlyList<string> All = [Invoice, CreditNote];
}

/// <summary>
/// Enumerated values for the <c>status</c> contract field.
/// </summary>
public static class DocumentStatuses
{
    /// <summary> Saved but not approved. </summary>
    public const string Draft = "draft";

    /// <summary> A quotation. Not revenue. Never emit for a quote. </summary>
    public const string Quote = "quote";

    /// <summary> A proforma. Not revenue. Never emit for a proforma. </summary>
    public const string Proforma = "proforma";

    /// <summary> Approved and posted. Contributes to revenue and sales. </summary>
    public const string Posted = "posted";

    /// <summary> Posted with outstanding receipt or payment. Still contributes: partial revenue. </summary>
    public const string PartPaid = "part_paid";

    /// <summary> Fully settled. Contributes. </summary>
    public const string Paid = "paid";

    /// <summary> Raw cancelled state. Excluded. </summary>
    public const string Void = "void";

    /// <summary> A document TaxMate implements but Quaberia does not classify. Excluded. </summary>
    public const string Other = "other";

    /// <summary> Quaberia's name for a status it does not recognise in a new TaxMate version. Excluded. </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// Statuses that contribute to revenue and sales. Anything not listed here is excluded.
    /// </summary>
    public static readonly IReadOnlyList<string> Reportable = [Posted, PartPaid, Paid];

    /// <summary> All valid status values, in a stable order. </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Draft, Quote, Proforma, Posted, PartPaid, Paid, Void, Other, Unknown
    ];
}
