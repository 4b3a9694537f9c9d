using System.Data.Odbc;
using System.Runtime.CompilerServices;
using Quaberia.Insights.Connectors.Sdk.Parties;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource
{
    // SDD §5.2 table bindings: customers from SALES_LEDGER, suppliers from
    // PURCHASE_LEDGER.
    async IAsyncEnumerable<PartyProjection> IPartiesDataSource.GetPartiesAsync(
        DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        // One query per ledger table (customers, then suppliers).
        var currencies = await GetCurrencyCodesAsync(ct);

        foreach (var (table, prefix, entityType, role) in new[]
        {
            ("SALES_LEDGER", "c", "customer", "customer"),
            ("PURCHASE_LEDGER", "s", "supplier", "supplier"),
        })
        {
            // The watermark filter, when present, is appended after the deleted-row filter, and
            // ordering by ACCOUNT_REF keeps each ledger's output stable between runs.
            var parties = await QueryAsync(ct,
                $"SELECT ACCOUNT_REF, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, " +
                $"COUNTRY_CODE, E_MAIL, TELEPHONE, CONTACT_NAME, TRADE_CONTACT, TELEPHONE_2, " +
                $"CURRENCY, CREDIT_LIMIT, PAYMENT_DUE_DAYS, ACCOUNT_ON_HOLD, INACTIVE_FLAG, RECORD_MODIFY_DATE, " +
                $"STATUS_TEXT, PAYMENT_DUE_FROM " +
                $"FROM {table} WHERE RECORD_DELETED = 0" +
                ModifiedSince(watermarkUtc) +
                $" ORDER BY ACCOUNT_REF",
                r =>
                {
                    // Currency is stored as a numeric code and mapped through the lookup loaded
                    // before the loop; a null or unknown code yields a null CurrencyIso rather
                    // than failing the row.
                    var currencyCode = ReadInt(r, 13);
                    // A party counts as active only when neither the on-hold flag nor the inactive
                    // flag is set; a null flag reads as false, so an account with both flags null
                    // is active.
                    var isActive = !(ReadBool(r, 16) ?? false) && !(ReadBool(r, 17) ?? false);
                    var statusText = ReadString(r, 19);
                    // Town, Region and PostCode reuse address columns by position, so they overlap
                    // with Address1 to Address5; a missing country code defaults to "GB".
                    return new PartyProjection(
                        PartyRef: ReadString(r, 0),
                        EntityType: entityType,
                        Name: ReadString(r, 1),
                        AddressText: null,
                        Address1: ReadString(r, 2),
                        Address2: ReadString(r, 3),
                        Address3: ReadString(r, 4),
                        Address4: ReadString(r, 5),
                        Address5: ReadString(r, 6),
                        Town: ReadString(r, 2) ?? ReadString(r, 3),  // best effort
                        Region: ReadString(r, 4),
                        PostCode: ReadString(r, 5),
                        CountryIso: ReadString(r, 7) ?? "GB",
                        Email: ReadString(r, 8),
                        Phone: ReadString(r, 9),
                        ContactName: ReadString(r, 10),
                        Contact: ReadString(r, 11),
                        Telephone2: ReadString(r, 12),
                        Website: null,
                        CurrencyIso: (currencyCode.HasValue && currencies.TryGetValue(currencyCode.Value, out var c)) ? c : null,
                        CreditLimit: ReadMoney(r, 14),
                        PaymentDueDays: ReadInt(r, 15),
                        AccountOnHold: ReadBool(r, 16),
                        IsActive: isActive,
                        StatusText: HumanizeSage50StatusText(statusText),
                        PaymentTermsDescription: null,
                        PaymentDueFrom: HumanizeSage50StatusText(statusText is not null && statusText.Contains("Invoice date", StringComparison.OrdinalIgnoreCase) ? "Invoice date" : null),
                        ModifiedAt: ReadLocalDateTime(r, 18));
                });

            // Each ledger is fully read into memory before its rows are yielded, so customers are
            // always returned before suppliers.
            foreach (var p in parties)
                yield return p;
        }
    }
}
