namespace Quaberia.Insights.Contracts.Documents;

/// <summary>Selected document <c>EntityType</c> values (source.query envelope + generic contracts).</summary>
public static class DocumentEntityTypes
{
    /// <summary>
    /// Document entity types shared by receivables and payables; direction is carried separately.
    /// </summary>
    public const string Invoice = "invoice";
    public const string CreditNote = "credit_note";
    public const string Payment = "payment";
    public const string InvoiceLine = "invoice_line";
    public const string Allocation = "allocation";
    public const string Account = "account";
    /// <summary>The sales-order (quotation-aggregate) receivable source — a customer order's own document state as the connected system recorded it.</summary>
    public const string Order = "order";
}

/// <summary>Selected document <c>direction</c> enum values. The direction a balance, aging bucket and payment allocation run from.</summary>
public static class DocumentDirections
{
    /// <summary>
    /// Direction decides which side a balance, aging bucket or allocation belongs to, so a document
    /// cannot be both.
    /// </summary>
    public const string Receivable = "receivable";
    public const string Payable = "payable";
}
