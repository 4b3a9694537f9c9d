/*
 * Streams catalogue data from the Sage 50 ODBC tables as async sequences. Products come from
 * non-deleted STOCK rows. Prices come from two sources in turn: first the sales price on each
 * stock record, then stored list prices from PRICE, matched in memory against PRICE_LIST. Each
 * path awaits its whole query result before yielding rows. An optional watermark is passed through
 * ModifiedSince, and its SQL fragment is spliced in after the RECORD_DELETED filter.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Quaberia.Insights.Connectors.Sdk.Catalog;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

public sealed partial class OdbcSage50DataSource
{
    /// <summary>
    /// Delegates to a private iterator whose token carries EnumeratorCancellation, so a token given
    /// through WithCancellation is combined with ct.
    /// </summary>
    public IAsyncEnumerable<ProductProjection> GetProductsAsync(DateTime? watermarkUtc, CancellationToken ct)
        => ReadProductsAsync(watermarkUtc, ct);

    private async IAsyncEnumerable<ProductProjection> ReadProductsAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        var currency = await GetBaseCurrencyAsync(ct);
        // ReadProduct is bound to a fresh ProductLookups holding the base currency, which has no
        // fallback here and may be null.
        foreach (var p in await QueryAsync(ct, $"SELECT STOCK_CODE, DESCRIPTION, IGNORE_STK_LVL_FLAG, HAS_BOM, STOCK_CAT_NAME, BARCODE, UNIT_OF_SALE, TAX_CODE, SALES_PRICE, AVERAGE_COST_PRICE, INACTIVE_FLAG, RECORD_MODIFY_DATE FROM STOCK WHERE RECORD_DELETED = 0{ModifiedSince(watermarkUtc)} ORDER BY STOCK_CODE", new ProductLookups { currency = currency }.ReadProduct)) yield return p;
    }

    public IAsyncEnumerable<PriceProjection> GetPricesAsync(DateTime? watermarkUtc, CancellationToken ct)
        => ReadPricesAsync(watermarkUtc, ct);

    /// <summary>
    /// The units lookup ignores the watermark, so a price changed since the watermark still finds
    /// its unit even when the stock record itself is unchanged.
    /// </summary>
    private async IAsyncEnumerable<PriceProjection> ReadPricesAsync(DateTime? watermarkUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        // Defaults to GBP when no base currency is found; list prices fall back to this value as
        // well.
        var currency = await GetBaseCurrencyAsync(ct) ?? "GBP";
        // Maps a price list's CURRENCY index to a code; an index with no entry falls back to the
        // base currency.
        var codes = await GetCurrencyCodesAsync(ct);
        // price points emit conversion 1 and the unit of sale alone
        var units = (await QueryAsync(ct, "SELECT STOCK_CODE, UNIT_OF_SALE FROM STOCK WHERE RECORD_DELETED = 0", r => (code: r.GetString(0).Trim(), sale: Str(r, 1) ?? "each")))
            .ToDictionary(u => u.code, u => u.sale, StringComparer.Ordinal);
        // the standard sales price carried on the stock record itself
        foreach (var s in await QueryAsync(ct, $"SELECT STOCK_CODE, SALES_PRICE, RECORD_MODIFY_DATE FROM STOCK WHERE RECORD_DELETED = 0 AND SALES_PRICE IS NOT NULL{ModifiedSince(watermarkUtc)} ORDER BY STOCK_CODE",
            r => new PriceProjection(
                $"{r.GetString(0).Trim()}:SALES_PRICE", "price", $"SALES_PRICE:{r.GetString(0).Trim()}", r.GetString(0).Trim(), "SALES_PRICE",
                "Sales price", Money(r.GetDouble(1)), currency, 1m,
                units.GetValueOrDefault(r.GetString(0).Trim()) ?? "each", null, null, true, r.IsDBNull(2) ? (DateTime?)null : ToUtc(r.GetDateTime(2)))))
            yield return s;
        // Only type 'P' lists with a non-null PRICING_REF are kept, and a duplicate ref makes
        // ToDictionary throw. PRICE rows whose ref is absent are dropped. For example, product A1
        // on list L2 yields id "A1:L2" and key "L2:A1", matching "A1:SALES_PRICE" for the standard
        // price.
        var levels = (await QueryAsync(ct, "SELECT PRICING_REF, NAME, CURRENCY FROM PRICE_LIST WHERE TYPE = 'P' AND RECORD_DELETED = 0",
                r => (Ref: Str(r, 0), Name: Str(r, 1), CurrencyIndex: ReadInt(r, 2))))
            .Where(l => l.Ref is not null).ToDictionary(l => l.Ref!, StringComparer.Ordinal);
        // list-price path only (CALC_METHOD = 0): discount-derived items are percentage off another list and have
        // no single price, so they stay unmodelled.
        foreach (var t in (await QueryAsync(ct, $"SELECT PRICING_REF, STOCK_CODE, STORED_PRICE, RECORD_MODIFY_DATE FROM PRICE WHERE TYPE = 'P' AND CALC_METHOD = 0 AND RECORD_DELETED = 0{ModifiedSince(watermarkUtc)} ORDER BY PRICING_REF, STOCK_CODE",
            r => (PriceListCode: Str(r, 0), ProductCode: Str(r, 1), StoredPrice: r.IsDBNull(2) ? (double?)null : r.GetDouble(2), Modified: r.IsDBNull(3) ? (DateTime?)null : ToUtc(r.GetDateTime(3)))))
                    .Where(p => p.PriceListCode is not null && p.ProductCode is not null && p.StoredPrice is not null)
                    .Where(p => levels.TryGetValue(p.PriceListCode!, out _)))
            yield return new(
                $"{t.ProductCode}:{t.PriceListCode}", "price", $"{t.PriceListCode}:{t.ProductCode}", t.ProductCode!, t.PriceListCode!,
                levels[t.PriceListCode!].Name, Money(t.StoredPrice!.Value), codes.GetValueOrDefault(levels[t.PriceListCode!].CurrencyIndex) ?? currency, 1m,
                units.GetValueOrDefault(t.ProductCode!) ?? "each", null, null, false, t.Modified);
    }
}
