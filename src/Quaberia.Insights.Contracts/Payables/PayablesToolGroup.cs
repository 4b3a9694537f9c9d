/*
 * Defines the accounts-payable tool contract as constants and a definition list. Tool ids, titles
 * and agent-facing descriptions live in nested static classes. Definitions builds one
 * ToolDefinition per id by referring to those constants, so an id or text changed in one place
 * flows into the list. Most descriptions end with a shared credit-note sign warning that is joined
 * on at compile time.
 */
namespace Quaberia.Insights.Contracts.Payables;

public static class PayablesToolGroup
{
    /// <summary>
    /// Group name passed as the second argument of every entry in Definitions; each tool id below
    /// starts with this name plus an underscore.
    /// </summary>
    public const string Name = "payables";

    /// <summary>
    /// The read-only accounts-payable contract. Mutation tools are deliberately absent.
    /// </summary>
    public static class Tools
    {
        public const string ListInvoices = "payables_list_invoices";
        public const string GetInvoice = "payables_get_invoice";
        public const string ListInvoiceLines = "payables_list_invoice_lines";
        public const string ListAllocations = "payables_list_allocations";
        public const string GetAgedBalances = "payables_get_aged_balances";
        public const string ListOpenInvoices = "payables_list_open_invoices";
        public const string GetTurnover = "payables_get_turnover";
        /// <summary>
        /// Unlike the other tools, ListExpenses has no Titles or Descriptions constant; its entry
        /// in Definitions uses an inline description instead.
        /// </summary>
        public const string ListExpenses = "payables_list_expenses";
    }

    public static class Titles
    {
        public const string ListInvoices = "List purchase invoices";
        public const string GetInvoice = "Get purchase invoice";
        public const string ListInvoiceLines = "List purchase invoice lines";
        public const string ListAllocations = "List payables allocations";
        public const string GetAgedBalances = "Get aged payables";
        public const string ListOpenInvoices = "List open purchase invoices";
        public const string GetTurnover = "Get supplier turnover";
    }

    public static class Descriptions
    {
        // Credit notes come back as positive amounts. Every place an agent sums invoice
        // amounts must be told to subtract credit notes.
        private const string CreditSign = " Credit notes have positive amounts; subtract them (document_type credit_note) when summing.";

        public const string ListInvoices = "List supplier invoice/credit-note headers by issue date; use payables_list_invoice_lines and payables_list_allocations for details. query searches number, supplier name and id. Amounts are {account, base} pairs: account in the document currency, base in base_currency." + CreditSign;

        public const string GetInvoice = "Read one supplier invoice or credit-note header by id from payables_list_invoices." + CreditSign;

        public const string ListInvoiceLines = "Read all lines of one supplier invoice or credit note through cursor pagination." + CreditSign;

        /// <summary>
        /// ListAllocations, GetAgedBalances and GetTurnover do not take CreditSign; the last two
        /// describe credit notes as already netted in their totals.
        /// </summary>
        public const string ListAllocations = "Read payment-to-document allocations on supplier documents including reversals; allocation_date dates each settlement.";

        /// <summary>
        /// Example from this text: a supplier owing 500 in one currency with an open credit note of
        /// 120 shows unallocated_credit 120 and total_outstanding 380.
        /// </summary>
        public const string GetAgedBalances = "Current outstanding supplier balances grouped into due-date ageing buckets (current, 1-30, 31-60, 61-90, 91+ days past due as of company today), one row per supplier per currency. Open credit notes are shown as unallocated_credit and subtracted once from total_outstanding. For a past date, use payables_list_invoices over a date range.";

        public const string ListOpenInvoices = "List currently open supplier documents regardless of issue date (old debt is never hidden by a date default). overdue_only keeps documents due before company today." + CreditSign;

        public const string GetTurnover = "Report posted supplier invoices less credit notes by issue or posted date, by time grain and optional party/product/account/department breakdown, one row per currency. This is invoiced purchases, not necessarily recognised ledger cost.";
    }

    /// <summary>
    /// Entries keep the order written here. The single-record read GetInvoice passes 1 and 64 *
    /// 1024 (65,536), while list tools pass 200 and 1024 * 1024 (1,048,576). All entries use a
    /// 30-second TimeSpan. All are Implemented except ListExpenses, which is DefinitionOnly.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new(Tools.ListInvoices, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.ListInvoices),
        new(Tools.GetInvoice, Name, ToolStatus.Implemented, 1, 64 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetInvoice),
        new(Tools.ListInvoiceLines, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.ListInvoiceLines),
        new(Tools.ListAllocations, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.ListAllocations),
        new(Tools.GetAgedBalances, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetAgedBalances),
        new(Tools.ListOpenInvoices, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.ListOpenInvoices),
        new(Tools.GetTurnover, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetTurnover),
        new(Tools.ListExpenses, Name, ToolStatus.DefinitionOnly, 200, 1024 * 1024, TimeSpan.FromSeconds(30),
            "Read expense claims/purchases by expense date. Not served by any connector yet."),
    ];
}
