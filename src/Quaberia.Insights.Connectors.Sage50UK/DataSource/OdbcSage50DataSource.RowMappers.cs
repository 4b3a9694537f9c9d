/*
 * Maps the current row of an OdbcDataReader into connector projections, reading every column by
 * fixed ordinal, so each mapper depends on the column order of the query that opened its reader.
 * Most nested classes hold lookup state: currency codes, unit maps, or purchase order lines and
 * orders indexed by reference. Callers must fill that state before the first row is read, because
 * the read methods dereference it directly. The goods-receipt and purchase order helpers work on
 * tuples already read from rows, and link them to order lines through composite ids or SKU
 * matches.
 */
using System.Data.Odbc;
using System.Globalization;
using Quaberia.Insights.Connectors.Sdk;
using Quaberia.Insights.Connectors.Sdk.Catalog;
using Quaberia.Insights.Connectors.Sdk.Documents;
using Quaberia.Insights.Connectors.Sdk.Inventory;
using Quaberia.Insights.Connectors.Sdk.Parties;
using Quaberia.Insights.Connectors.Sdk.Procurement;
using Quaberia.Insights.Connectors.Sdk.SalesOrders;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource : ICompanyDataSource, IPartiesDataSource, ICatalogDataSource, IDocumentsDataSource, IInventoryDataSource, IProcurementDataSource, ISalesOrdersDataSource
{
    private sealed class PairRowMapper
    {
        /// <summary>
        /// Column 0 is read with GetInt32, so it must be non-null, while column 1 goes through
        /// ReadInt.
        /// </summary>
        internal (int, int) ReadPair(OdbcDataReader reader) => (reader.GetInt32(0), ReadInt(reader, 1));

        internal int FirstItem((int, int) pair) => pair.Item1;

        internal int SecondItem((int, int) pair) => pair.Item2;

        /// <summary>
        /// Reads a 21-column row whose ordinals 0 to 20 match the tuple items in order. Column 3 is
        /// a required date with its time dropped, column 6 falls back to an empty string, and
        /// column 20 is converted to UTC only when present.
        /// </summary>
        internal (int, int, string?, DateOnly, DateOnly?, string?, string, string?, string?, int, decimal, decimal, decimal, decimal, decimal, decimal, decimal, decimal, DateOnly?, string?, DateTime?) ReadRecord(OdbcDataReader reader) =>
            (reader.GetInt32(0), ReadInt(reader, 1), Str(reader, 2), DateOnly.FromDateTime(reader.GetDateTime(3)), OptionalDate(reader, 4),
             Str(reader, 5), Str(reader, 6) ?? "", Str(reader, 7), Str(reader, 8), ReadInt(reader, 9), Num(reader, 10),
             Dec(reader, 11), Dec(reader, 12), Dec(reader, 13), Dec(reader, 14), Dec(reader, 15), Dec(reader, 16), Dec(reader, 17),
             OptionalDate(reader, 18), Str(reader, 19),
             reader.IsDBNull(20) ? null : ToUtc(reader.GetDateTime(20)));
    }

    private sealed class ProductLookups
    {
        /// <summary>
        /// Currency code given to both the cost price and the sale price of every product read.
        /// </summary>
        public string currency;

        internal ProductProjection ReadProduct(OdbcDataReader reader)
        {
            // The trimmed code serves as id, source key and SKU, and it is also the name whenever
            // Str gives null for column 1.
            string code = reader.GetString(0).Trim();
            // A "Y" in column 3 makes the item a kit, which overrides the type derived from column
            // 2. Any non-zero value in column 10 marks the item inactive, and prices in columns 8
            // and 9 are converted only when they are non-null.
            return new ProductProjection(
                code, "stock", code, code,
                Str(reader, 1) ?? code,
                Str(reader, 3) == "Y" ? "kit" : StockItemType(ReadInt(reader, 2)),
                null,
                ReadInt(reader, 10) != 0 ? "inactive" : "active",
                null,
                Str(reader, 5),
                Str(reader, 6) ?? "each",
                Str(reader, 4),
                null,
                reader.IsDBNull(8) ? null : Money(reader.GetDouble(8)),
                reader.IsDBNull(9) ? null : Money(reader.GetDouble(9)),
                currency,
                Str(reader, 7),
                reader.IsDBNull(11) ? null : ToUtc(reader.GetDateTime(11)));
        }
    }

    private sealed class PriceContext
    {
        public string baseCurrency;
        /// <summary>
        /// Maps a trimmed stock code to its unit. An unknown code, or a null unit, yields "each".
        /// </summary>
        public Dictionary<string, string> units;

        internal PriceProjection ReadPrice(OdbcDataReader reader)
        {
            string code = reader.GetString(0).Trim();
            // Yields one base price per item, with id "code:base" and a quantity break of 1.
            // Column 1 is read with GetDouble, so the price column must be non-null.
            return new PriceProjection(
                code + ":base", "stock", code, code, null, null,
                Money(reader.GetDouble(1)),
                baseCurrency,
                1m,
                units.GetValueOrDefault(code) ?? "each",
                null,
                null,
                false,
                reader.IsDBNull(2) ? null : ToUtc(reader.GetDateTime(2)));
        }
    }

    private sealed class StockMovementContext
    {
        /// <summary>
        /// Keyed by stock code. The tuple supplies the description and unit for each movement.
        /// </summary>
        public Dictionary<string, (string Code, string Description, string Unit)> items;
        public string currency;

        internal StockMovementProjection ReadMovement(OdbcDataReader reader)
        {
            string id = ReadInt(reader, 0).ToString(CultureInfo.InvariantCulture);
            string code = Str(reader, 1) ?? "";
            // For a code not in the dictionary, GetValueOrDefault returns a default tuple whose
            // Description and Unit are null, so the unit then falls back to "each".
            var item = items.GetValueOrDefault(code);
            // Only the date part is kept, and the movement timestamp is that date at midnight
            // passed through ToUtc.
            DateOnly date = DateOnly.FromDateTime(reader.GetDateTime(3));
            decimal quantity = Num(reader, 4);
            decimal cost = Num(reader, 6);
            // For inbound quantities, the remaining quantity is the quantity minus column 5,
            // clamped at zero: 10 with 4 gives 6, and 3 with 5 gives 0. Rows with zero or negative
            // quantity get 0, and a zero cost becomes null.
            return new StockMovementProjection(
                "st:" + id, "stock_tran", id, code, item.Description, item.Unit ?? "each", null, null,
                ToUtc(date.ToDateTime(TimeOnly.MinValue)),
                date,
                MovementType(Str(reader, 2)),
                quantity,
                quantity > 0 ? Math.Max(0m, quantity - Num(reader, 5)) : 0m,
                cost != 0 ? cost : null,
                currency,
                null, null, null, null, null,
                reader.IsDBNull(7) ? null : ToUtc(reader.GetDateTime(7)));
        }
    }

    private sealed class GoodsReceiptMapper
    {
        /// <summary>
        /// Order lines grouped under the key "po:" plus the order reference.
        /// </summary>
        public ILookup<string, PurchaseOrderLineProjection> lines;
        /// <summary>
        /// Order references that already have a goods receipt.
        /// </summary>
        public HashSet<string> withGrn;
        public Dictionary<string, PurchaseOrderProjection> orders;
        public Func<(int, string, int, string, string, DateOnly, decimal, DateTime?), GoodsReceiptLineProjection>? GoodsReceiptLineSelector;
        public Func<(string, string, DateOnly, decimal, DateTime?), bool>? OpenWithoutGrnFilter;

        internal GoodsReceiptLineProjection MapGoodsReceiptLine((int grnNo, string orderRef, int orderItem, string account, string? stockCode, DateOnly date, decimal qty, DateTime? modified) r)
        {
            // Pads the order item to four digits, so reference 123 with item 7 gives
            // "po:123:0007". This must match the ids the order lines were built with.
            string lineId = $"po:{r.orderRef}:{r.orderItem:0000}";
            // Indexing an ILookup with an absent key yields an empty sequence. An unknown order
            // therefore leaves the line null, and the receipt falls back to the row's stock code
            // and "each".
            var line = lines["po:" + r.orderRef].FirstOrDefault(l => l.Id == lineId);
            return new GoodsReceiptLineProjection(line?.Id, line?.ProductId ?? r.stockCode, r.qty, line?.Unit ?? "each");
        }

        /// <summary>
        /// Keeps rows whose order reference (Item1) has no receipt yet but does belong to a known
        /// order.
        /// </summary>
        internal bool IsOpenWithoutGrn((string, string, DateOnly, decimal, DateTime?) r) =>
            !withGrn.Contains(r.Item1) && orders.ContainsKey(r.Item1);
    }

    private sealed class PurchaseOrderLineJoiner
    {
        public List<PurchaseOrderLineProjection> orderLines;

        /// <summary>
        /// Pairs the row with the first order line whose non-null Sku equals Item2, or with null
        /// when there is no match. Each call scans the whole list.
        /// </summary>
        internal ((string, string, DateOnly, decimal, DateTime?), PurchaseOrderLineProjection?) PairWithOrderLine((string, string, DateOnly, decimal, DateTime?) r) =>
            (r, orderLines.FirstOrDefault(l => l.Sku != null && l.Sku == r.Item2));
    }

    private sealed class CurrencyLookup
    {
        /// <summary>
        /// Maps a currency number, read from column 13 of a ledger row, to its code.
        /// </summary>
        public IReadOnlyDictionary<int, string> currencies;
    }

    private sealed class LedgerSource
    {
        public string prefix;
        public string table;
        public string entityType;
        public string role;
        public CurrencyLookup Currencies;

        internal PartyProjection ReadParty(OdbcDataReader reader)
        {
            string code = reader.GetString(0).Trim();
            string id = prefix + ":" + code;
            // Inactive takes precedence over on hold, and on hold maps to "other".
            bool inactive = ReadInt(reader, 17) != 0;
            bool onHold = ReadInt(reader, 16) != 0;
            var contacts = new List<ContactProjection>();
            string? contactName = Str(reader, 10);
            // Adds at most two contacts, each only when its name column is non-null. Their source
            // keys follow the pattern table:code:FIELD.
            if (contactName != null)
                contacts.Add(new ContactProjection(id + ":main", table + ":" + code + ":CONTACT_NAME", contactName, Str(reader, 8), Str(reader, 9), null, "active", null));
            string? tradeContact = Str(reader, 11);
            if (tradeContact != null)
                contacts.Add(new ContactProjection(id + ":trade", table + ":" + code + ":TRADE_CONTACT", tradeContact, null, Str(reader, 12), null, "active", null));

            return new PartyProjection(
                id, entityType, code, "organisation",
                reader.GetString(1).Trim(),
                [role],
                inactive ? "inactive" : onHold ? "other" : "active",
                Str(reader, 19),
                Str(reader, 8),
                Str(reader, 9),
                Address.OrNull(Str(reader, 2), Str(reader, 3), Str(reader, 4), Str(reader, 5), Str(reader, 6), Str(reader, 7)),
                code,
                Currencies.currencies.GetValueOrDefault(ReadInt(reader, 13)),
                !reader.IsDBNull(15) && ReadInt(reader, 20) == 0 ? ReadInt(reader, 15) : null,
                reader.IsDBNull(14) ? null : Money(Convert.ToDouble(reader.GetValue(14), CultureInfo.InvariantCulture)),
                reader.IsDBNull(18) ? null : ToUtc(reader.GetDateTime(18)),
                contacts);
        }
    }

    private sealed class ActivityRowMapper
    {
        /// <summary>
        /// Outcome names keyed by combo index.
        /// </summary>
        public Dictionary<int, string> outcomes;

        internal ActivityProjection ReadActivity(OdbcDataReader reader)
        {
            int id = ReadInt(reader, 0);
            string? account = Str(reader, 2);
            // A ledger of "S" gives the prefix "s", and any other value, null included, gives "c".
            // Account "A1" on ledger "S" becomes "s:A1".
            string ledger = Str(reader, 1) == "S" ? "s" : "c";
            string? contact = Str(reader, 5);
            string? subject = Str(reader, 9);
            // OfType<string> drops the null note columns before the remaining ones are joined with
            // spaces.
            string notes = string.Join(" ", new[] { Str(reader, 10), Str(reader, 11), Str(reader, 12) }.OfType<string>());
            string? user = Str(reader, 6);
            // The subject falls back to the contact and then to fixed text. Empty notes fall back
            // to "Contact: " plus the contact, or to null. For the outcome, a row value of 2 looks
            // up key 3, and an absent key gives null.
            return new ActivityProjection(
                $"ch:{id}", "contact_history", id.ToString(CultureInfo.InvariantCulture),
                account == null ? null : ledger + ":" + account,
                user,
                user,
                ContactHistoryType(ReadInt(reader, 3)),
                subject ?? contact ?? "Contact history",
                ToUtc(reader.GetDateTime(4)),
                reader.IsDBNull(8) ? null : ToUtc(reader.GetDateTime(8)),
                "completed",
                // Sage comboindexes sit one below the row value, so OUTCOME is shifted by one as
                // OUTCOME_TYPE is where the outcome dictionary is built.
                outcomes.GetValueOrDefault(ReadInt(reader, 7) + 1),
                notes.Length > 0 ? notes : contact == null ? null : "Contact: " + contact,
                reader.IsDBNull(13) ? null : ToUtc(reader.GetDateTime(13)));
        }
    }
}
