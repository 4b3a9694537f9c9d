/*
 * Streams customer and supplier parties from the two Sage 50 ledger tables, with each row's
 * projection built by a per-ledger reader. One currency-code lookup is fetched first and shared by
 * both ledgers, and the ledgers are queried one after the other.
 */
using System.Data.Odbc;
using System.Runtime.CompilerServices;
using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource
{
    // Table bindings: customers from SALES_LEDGER, suppliers from
    // PURCHASE_LEDGER.
    private async IAsyncEnumerable<PartyProjection> GetPartiesAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        // One query per ledger table (customers, then suppliers).
        var currencies = new CurrencyLookup { currencies = await GetCurrencyCodesAsync(ct) };

        // The array order sets the output order: all customers come before any supplier.
        foreach (var (table, prefix, entityType, role) in new[]
        {
            ("SALES_LEDGER", "c", "customer", "customer"),
            ("PURCHASE_LEDGER", "s", "supplier", "supplier"),
        })
        {
            // Each row is mapped by this ledger's ReadParty, so it carries its own table's entity
            // type and role.
            var ledger = new LedgerSource { table = table, prefix = prefix, entityType = entityType, role = role, Currencies = currencies };
            // Deleted records are excluded, and ordering by ACCOUNT_REF keeps rows in a stable
            // order within a ledger.
            var parties = await QueryAsync(ct,
                $"SELECT ACCOUNT_REF, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, " +
                $"COUNTRY_CODE, E_MAIL, TELEPHONE, CONTACT_NAME, TRADE_CONTACT, TELEPHONE_2, " +
                $"CURRENCY, CREDIT_LIMIT, PAYMENT_DUE_DAYS, ACCOUNT_ON_HOLD, INACTIVE_FLAG, RECORD_MODIFY_DATE, " +
                $"STATUS_TEXT, PAYMENT_DUE_FROM " +
                $"FROM {table} WHERE RECORD_DELETED = 0" +
                ModifiedSince(watermarkUtc) +
                $" ORDER BY ACCOUNT_REF",
                ledger.ReadParty);

            // The sales ledger's results are fully relayed before the purchase ledger is queried.
            foreach (var p in parties)
                yield return p;
        }
    }
}
