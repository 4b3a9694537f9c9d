/*
 * Declares the receivables tool group: seven tool definitions exposed as one read-only list. Each
 * definition takes its name from Tools, the group Name, and its text from Descriptions. Titles
 * holds a display title for each tool under the same member name.
 */
using System.Collections.ObjectModel;

namespace Quaberia.Insights.Contracts.Receivables;

public static class ReceivablesToolGroup
{
    public const string Name = "receivables";

    /// <summary>
    /// All seven entries share Name, ToolStatus.Implemented and a 30-second TimeSpan. GetInvoice
    /// alone uses 1 and 65536, where the others use 200 and 1048576. Wrapping the
    /// collection-expression list in ReadOnlyCollection keeps this shared static list from being
    /// changed through the field.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions = new ReadOnlyCollection<ToolDefinition>(
    [
        new(Tools.ListInvoices, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.ListInvoices),
        new(Tools.GetInvoice, Name, ToolStatus.Implemented, 1, 65536, TimeSpan.FromSeconds(30), Descriptions.GetInvoice),
        new(Tools.ListInvoiceLines, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.ListInvoiceLines),
        new(Tools.ListAllocations, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.ListAllocations),
        new(Tools.GetAgedBalances, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.GetAgedBalances),
        new(Tools.ListOpenInvoices, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.ListOpenInvoices),
        new(Tools.GetTurnover, Name, ToolStatus.Implemented, 200, 1048576, TimeSpan.FromSeconds(30), Descriptions.GetTurnover)
    ]);

    public static class Descriptions
    {
        /// <summary>
        /// Appended to the four descriptions whose results list invoice or credit-note documents.
        /// The leading space separates it from the sentence before it, and because both sides are
        /// const, the joined text is still a compile-time constant.
        /// </summary>
        private const string CreditSign = " Credit notes have positive amounts; subtract them (document_type credit_note) when summing.";

        /// <summary>
        /// Names two other tools by literal string, so renaming a value in Tools means changing
        /// this text by hand.
        /// </summary>
        public const string ListInvoices = "List customer invoice/credit-note headers by issue date; use receivables_list_invoice_lines and receivables_list_allocations for details. query searches number, customer name and id. Amounts are {account, base} pairs: account in the document currency, base in base_currency." + CreditSign;
        public const string GetInvoice = "Read one customer invoice or credit-note header by id from receivables_list_invoices." + CreditSign;
        public const string ListInvoiceLines = "Read all lines of one invoice or credit note through cursor pagination." + CreditSign;
        public const string ListAllocations = "Read payment-to-document allocations including reversals; allocation_date dates each settlement.";
        /// <summary>
        /// Carries no CreditSign because this result already nets open credit notes as
        /// unallocated_credit.
        /// </summary>
        public const string GetAgedBalances = "Current outstanding customer balances grouped into due-date ageing buckets (current, 1-30, 31-60, 61-90, 91+ days past due as of company today), one row per customer per currency. Open credit notes are shown as unallocated_credit and subtracted once from total_outstanding. For a past date, use receivables_list_invoices over a date range.";
        public const string ListOpenInvoices = "List currently open customer documents regardless of issue date (old debt is never hidden by a date default). overdue_only keeps documents due before company today." + CreditSign;
        /// <summary>
        /// Also omits CreditSign, since turnover is already reported as invoices less credit notes.
        /// </summary>
        public const string GetTurnover = "Report posted customer invoices less credit notes by issue or posted date, by time grain and optional party/product/account/department breakdown, one row per currency. This is invoiced turnover, not necessarily recognised ledger revenue.";
    }

    public static class Titles
    {
        public const string ListInvoices = "List sales invoices";
        public const string GetInvoice = "Get sales invoice";
        public const string ListInvoiceLines = "List sales invoice lines";
        public const string ListAllocations = "List receivables allocations";
        public const string GetAgedBalances = "Get aged receivables";
        public const string ListOpenInvoices = "List open sales invoices";
        public const string GetTurnover = "Get customer turnover";
    }

    /// <summary>
    /// Each name is the group Name plus an underscore and the action, but written out in full, so
    /// changing Name does not change these.
    /// </summary>
    public static class Tools
    {
        public const string ListInvoices = "receivables_list_invoices";
        public const string GetInvoice = "receivables_get_invoice";
        public const string ListInvoiceLines = "receivables_list_invoice_lines";
        public const string ListAllocations = "receivables_list_allocations";
        public const string GetAgedBalances = "receivables_get_aged_balances";
        public const string ListOpenInvoices = "receivables_list_open_invoices";
        public const string GetTurnover = "receivables_get_turnover";
    }
}
