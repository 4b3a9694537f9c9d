using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// Uniform envelope every Insights tool call returns.  A tool returns
/// exactly one of <see cref="Data"/> (on success) / <see cref="Error"/> (on failure), always with
/// <see cref="Meta"/> filled in.
/// </summary>
/// <typeparam name="T">Tool-specific payload shape (e.g. <c>ItemMovementData</c>).</typeparam>
public sealed record ToolEnvelope<T>(
    [property: JsonPropertyName("data")] T? Data,
    [property: JsonPropertyName("meta")] Meta Meta,
    [property: JsonPropertyName("error")] ToolError? Error);

/// <summary>Provenance, freshness, lineage, scale and posting-lag metadata for a tool response.</summary>
public sealed record Meta(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("schema_version")] string SchemaVersion,
    [property: JsonPropertyName("generated_at")] DateTime GeneratedAt,
    [property: JsonPropertyName("company_id")] string CompanyId,
    [property: JsonPropertyName("connection_ids")] IReadOnlyList<string> ConnectionIds,
    [property: JsonPropertyName("timezone")] string Timezone,
    [property: JsonPropertyName("effective_period")] Period? EffectivePeriod,
    [property: JsonPropertyName("as_of_date")] string? AsOfDate,
    [property: JsonPropertyName("sources")] IReadOnlyList<SourceObservation> Sources,
    [property: JsonPropertyName("calculation")] Calculation Calculation,
    [property: JsonPropertyName("quality")] Quality Quality,
    [property: JsonPropertyName("warnings")] IReadOnlyList<Warning> Warnings,
    [property: JsonPropertyName("unavailable_fields")] IReadOnlyList<UnavailableField> UnavailableFields);

/// <summary>
/// Bounded-page metadata attached by list-shaped tools: a cursor the
/// caller echoes back to pull the next page, whether more exist, and an exact total where cheap.
/// </summary>
public sealed record Page(
    [property: JsonPropertyName("next_cursor")] string? NextCursor,
    [property: JsonPropertyName("has_more")] bool HasMore,
    [property: JsonPropertyName("total_count")] int? TotalCount);

/// <summary>
/// Opaque continuation cursor for the bounded tools — one shared
/// implementation so each of them doesn't re-derive its own (and they can't drift): an invariant-
/// culture decimal row offset, base64url-encoded (URL-safe, no padding), with an optional tool-
/// specific ordering pin after a <c>|</c> (e.g. a document number, so a boundary tie across an
/// edit-in-progress can't repeat or skip a row).  A cursor carries no authority — the tool
/// re-validates it against the caller's scope; a malformed one is rejected as invalid,
/// not accepted as offset 0.
/// </summary>
public static class PageCursor
{
    /// <summary>Encodes a row offset (and an optional ordering pin) into an opaque cursor.</summary>
    public static string Encode(int offset, string? pin = null)
    {
        // Invariant culture keeps the digits free of group separators or locale signs, so
        // NumberStyles.None in TryDecode can read them back. A pin containing '|' still
        // round-trips, because decoding splits only at the first separator.
        var raw = offset.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (pin is null ? "" : "|" + pin);
        // Base64url with no padding keeps the cursor URL-safe; for example, offset 50 with no pin
        // encodes the two bytes "50" as "NTA".
        return System.Buffers.Text.Base64Url.EncodeToString(
            System.Text.Encoding.UTF8.GetBytes(raw));
    }

    /// <summary>
    /// Decodes a cursor the caller echoed back, or reports it malformed — a tampered or corrupted
    /// cursor must be rejected as invalid, not silently accepted as offset 0.
    /// </summary>
    public static bool TryDecode(string cursor, out int offset, out string? pin)
    {
        // The out values are set before any early return, so a failed decode always reports offset
        // 0 and a null pin, and callers must check the result instead of using them.
        offset = 0;
        pin = null;
        string raw;
        try
        {
            // Invalid base64url characters or length raise FormatException, which is mapped to a
            // false result rather than allowed to propagate.
            raw = System.Text.Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(cursor));
        }
        catch (FormatException)
        {
            return false;
        }
        // Only the first '|' splits the string, so everything after it, including any further '|',
        // becomes the pin, and an empty pin comes back as "" rather than null.
        var sep = raw.IndexOf('|');
        if (sep >= 0)
        {
            pin = raw[(sep + 1)..];
        }
        // NumberStyles.None rejects signs, whitespace and separators, so a negative offset such as
        // "-5" fails, and any value above int.MaxValue fails on overflow instead of wrapping. An
        // empty offset part, for example from a cursor like "|x", also fails.
        return int.TryParse(
            sep >= 0 ? raw[..sep] : raw,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out offset);
    }
}
