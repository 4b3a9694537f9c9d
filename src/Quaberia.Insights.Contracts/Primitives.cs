using System.Globalization;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// <see cref="SourceRef"/> is **the** provenance pointer. Every claim, every metric, every recommendation
/// carries one or more of them back to the ERP row it describes. This is the single most important primitive
/// in the platform — without it, none of the Insights guarantees hold. See docs/INSIGHTS.md §0.
/// </summary>
public sealed record SourceRef(
    [property: JsonPropertyName("connection_id")] string ConnectionId,
    [property: JsonPropertyName("entity_type")] string EntityType,
    [property: JsonPropertyName("source_id")] string SourceId,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("canonical_id")] string? CanonicalId = null);

/// <summary>A pointer to a typed entity the AI or UI may reference by id (docs/INSIGHTS.md §6).</summary>
public sealed record EntityRef(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("entity_type")] string EntityType,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Money as a decimal string, NEVER a float (INSIGHTS.md §17.3). Currency in ISO 4217 (e.g., "USD").
/// </summary>
public sealed record Money(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("currency")] string Currency)
{
    /// <summary>
    /// The invariant culture keeps the separator a dot whatever the server locale, so 1234.5
    /// becomes "1234.50", never "1234,50".
    /// </summary>
    public static Money Of(decimal amount, string currency) =>
        // Rounded to 2 decimals — we normalize at the boundary so every consumer agrees.
        new(MoneyRounding.Round(amount).ToString("0.00", CultureInfo.InvariantCulture), currency);
}

/// <summary>A unit-tagged quantity. Decimal as string.</summary>
public sealed record Quantity(
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("unit")] string Unit)
{
    /// <summary>
    /// Up to twelve decimal places are kept and trailing zeros drop, so 2.500 becomes "2.5" and 3.0
    /// becomes "3"; digits past the twelfth are rounded away by the format.
    /// </summary>
    public static Quantity Of(decimal value, string unit) =>
        new(value.ToString("0.############", CultureInfo.InvariantCulture), unit);
}

/// <summary>
/// Account + base amount when account currency differs from base (INSIGHTS.md §17.3 exchange revaluation).
/// </summary>
public sealed record DualAmount(
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("base")] string Base)
{
    /// <summary>
    /// Both sides are rounded with the same rule as Money, so the account and base strings always
    /// carry exactly two decimals.
    /// </summary>
    public static DualAmount Of(decimal account, decimal baseAmount) =>
        new(Format(account), Format(baseAmount));

    private static string Format(decimal value) =>
        MoneyRounding.Round(value).ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>An address snapshot. Stored joined+normalized — never as a raw blob (INSIGHTS.md §16.1).</summary>
public sealed record Address(
    [property: JsonPropertyName("line1")] string? Line1,
    [property: JsonPropertyName("line2")] string? Line2,
    [property: JsonPropertyName("city")] string? City,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("postal_code")] string? PostalCode,
    [property: JsonPropertyName("country_code")] string? CountryCode)
{
    /// <summary>
    /// Returns null instead of an empty record so callers can tell "no address" apart from a blank
    /// one.
    /// </summary>
    public static Address? OrNull(string? line1, string? line2, string? city, string? region, string? postalCode, string? countryCode)
    {
        // Whitespace-only input becomes null rather than an empty string, and kept values lose
        // leading and trailing spaces, so " " and null read the same.
        string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        var addr = new Address(Clean(line1), Clean(line2), Clean(city), Clean(region), Clean(postalCode), Clean(countryCode));
        // Only an address whose six fields are all null after cleaning collapses to null; a single
        // non-blank field keeps the whole snapshot.
        return addr is { Line1: null, Line2: null, City: null, Region: null, PostalCode: null, CountryCode: null } ? null : addr;
    }
}

/// <summary>An ISO interval [start, end) — start inclusive, end exclusive (INSIGHTS.md §5.2).</summary>
public sealed record Period(
    [property: JsonPropertyName("start")] string Start,
    [property: JsonPropertyName("end_exclusive")] string EndExclusive);
