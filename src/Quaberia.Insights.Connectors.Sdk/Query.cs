using System.Text;
using System.Text.Json;

using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>Thrown by a plugin for a client mistake; the host relays <see cref="Code"/>.</summary>
public sealed class PluginQueryException(string code, string message) : Exception(message)
{
    /// <summary>Machine-readable reason code echoed to the client (e.g. <c>invalid_query_arguments</c>, <c>not_found</c>).</summary>
    public string Code => code;
}

/// <summary>Permanent refusals for source capabilities the consolidated projection does not carry.</summary>
public sealed record Restriction(
    /// <summary>metrics.query tool groups the refusal applies to (orders, invoices, …).</summary>
    IReadOnlyList<string> ToolGroups,
    /// <summary>The refusal text, stated once.</summary>
    string Message,
    /// <summary>Specific <c>group_by</c> values refused; null = the filter refuses the whole source group.</summary>
    IReadOnlyList<string>? GroupByValues = null);

/// <summary>Argument extraction for a metrics.query handler; missing optional args yield null, empty or the fallback.</summary>
public static class QueryArgs
{
    public static DateOnly? OptionalDate(JsonElement args, string name)
    {
        var value = OptionalString(args, name);
        return value is null ? null : DateOnly.TryParse(value, out var d) ? d
            : throw new PluginQueryException("invalid_query_arguments", $"{name} must be a date in yyyy-MM-dd format.");
    }

    public static string? OptionalString(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            && p.GetString() is { Length: > 0 } s ? s : null;

    public static string RequiredString(JsonElement args, string name) =>
        OptionalString(args, name) ?? throw new PluginQueryException("invalid_query_arguments", $"{name} is required.");

    public static int? OptionalInt(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.TryGetInt32(out var n) ? n : throw new PluginQueryException("invalid_query_arguments", $"{name} must be a whole number.")
            : null;

    /// <summary>An optional string-array arg; every element must be a string, and <paramref name="allowed"/> (when set)
    /// constrains their values. A wrong type or an unknown value is an <c>invalid_query_arguments</c> refusal, never a silent ignore.</summary>
    public static IReadOnlyList<string> OptionalStringArray(JsonElement args, string name, IReadOnlyList<string>? allowed = null)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var array) || array.ValueKind == JsonValueKind.Null)
        {
            return [];
        }
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new PluginQueryException("invalid_query_arguments", $"{name} must be an array of strings.");
        }

        var values = new List<string>();
        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: > 0 } value)
            {
                throw new PluginQueryException("invalid_query_arguments", $"{name} must be an array of strings.");
            }
            if (allowed is not null && !allowed.Contains(value, StringComparer.Ordinal))
            {
                throw new PluginQueryException("invalid_query_arguments", $"{name} value '{value}' is not supported; use one of: {string.Join(", ", allowed)}.");
            }
            values.Add(value);
        }

        return values;
    }

    /// <summary>An optional bool arg; a missing or non-bool value yields <paramref name="fallback"/>.</summary>
    public static bool OptionalBool(JsonElement args, string name, bool fallback = false) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var p)
            ? p.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => fallback }
            : fallback;

    /// <summary>An optional enum arg; an unknown value is an <c>invalid_query_arguments</c> refusal, never a silent fallback.</summary>
    public static string OptionalEnum(JsonElement args, string name, string fallback, IReadOnlyList<string> allowed)
    {
        var value = OptionalString(args, name) ?? fallback;
        return allowed.Contains(value, StringComparer.Ordinal) ? value
            : throw new PluginQueryException("invalid_query_arguments", $"{name} value '{value}' is not supported; use one of: {string.Join(", ", allowed)}.");
    }

    /// <summary>The warehouse refusals shared by every source without stock locations: a <c>warehouse_ids</c> filter or a
    /// <c>warehouse</c> grouping is refused.</summary>
    public static JsonElement RejectWarehouse(JsonElement args, string source)
    {
        if (OptionalStringArray(args, "warehouse_ids").Count > 0)
        {
            throw new PluginQueryException("unsupported_filter", NoWarehouseFilter(source));
        }
        if (OptionalStringArray(args, "group_by").Contains("warehouse"))
        {
            throw new PluginQueryException("unsupported_field", NoWarehouseGroupBy(source));
        }

        return args;
    }

    /// <summary>The warehouse refusals for a source without stock locations, declared for the given tool groups.</summary>
    public static Restriction[] WarehouseRestrictions(string source, params string[] toolGroups) =>
    [
        new Restriction(toolGroups, NoWarehouseFilter(source)),
        new Restriction(toolGroups, NoWarehouseGroupBy(source), ["warehouse"]),
    ];

    private static string NoWarehouseFilter(string source) =>
        $"{source} has no stock locations; remove the warehouse_ids filter.";

    private static string NoWarehouseGroupBy(string source) =>
        $"{source} has no stock locations; remove warehouse from group_by.";
}

/// <summary>Shared paging, sorting, windowing and formatting helpers for metrics.query handlers.</summary>
internal static class ReferencePaging
{
    internal static readonly string[] SortFields = ["id", "updated_at"];
    internal static readonly string[] SortDirections = ["asc", "desc"];
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 200;

    /// <summary>The *.list convention: global <c>sort_by</c> (id | updated_at) + <c>sort_direction</c>, <c>cursor</c> + <c>page_size</c>
    /// (default 50, max 200), a bad cursor throws; <paramref name="pin"/> is carried in the next cursor, and a cursor
    /// carrying another pin is a bad one.</summary>
    public static (List<T> Rows, Page Page) SortAndPage<T>(JsonElement args, List<T> rows, Func<T, string> id, Func<T, DateTime?> updated, string? pin = null)
    {
        var by = QueryArgs.OptionalString(args, "sort_by") ?? "id";
        var dir = SortDirection(args);
        if (!SortFields.Contains(by))
        {
            throw new PluginQueryException("invalid_query_arguments", "sort_by must be id or updated_at.");
        }

        var ordered = by == "updated_at"
            ? dir == "asc"
                ? rows.OrderBy(r => updated(r) ?? DateTime.MinValue).ThenBy(id, StringComparer.Ordinal)
                : rows.OrderByDescending(r => updated(r) ?? DateTime.MinValue).ThenByDescending(id, StringComparer.Ordinal)
            : dir == "asc"
                ? rows.OrderBy(id, StringComparer.Ordinal)
                : rows.OrderByDescending(id, StringComparer.Ordinal);
        return Page(args, ordered.ToList(), pin);
    }

    /// <summary>Cursor paging over an already-ordered list (the *.list convention): <c>page_size</c> (default 50, max 200), <c>cursor</c> to resume.</summary>
    public static (List<T> Rows, Page Page) Page<T>(JsonElement args, IReadOnlyList<T> ordered, string? pin = null)
    {
        var size = QueryArgs.OptionalInt(args, "page_size") ?? DefaultPageSize;
        if (size is < 1 or > MaxPageSize)
        {
            throw new PluginQueryException("invalid_query_arguments", $"page_size must be between 1 and {MaxPageSize}.");
        }
        var offset = 0;
        if (QueryArgs.OptionalString(args, "cursor") is { } cursor)
        {
            if (!PageCursor.TryDecode(cursor, out offset, out var cursorPin) || cursorPin != pin)
            {
                throw new PluginQueryException("invalid_query_arguments", "cursor is not a cursor returned by this tool.");
            }
        }
        var batch = ordered.Skip(offset).Take(size).ToList();
        var end = offset + batch.Count;
        var more = end < ordered.Count;
        return (batch, new Page(more ? PageCursor.Encode(end, pin) : null, more, ordered.Count));
    }

    /// <summary>The optional <c>sort_direction</c> for *.list tools: <c>asc</c> (default) or <c>desc</c>.</summary>
    public static string SortDirection(JsonElement args)
    {
        var dir = QueryArgs.OptionalString(args, "sort_direction") ?? "asc";
        return SortDirections.Contains(dir) ? dir
            : throw new PluginQueryException("invalid_query_arguments", "sort_direction must be asc or desc.");
    }

    /// <summary>The pagination pin: the raw JSON of a caller-supplied <c>period</c> (or null for an unwindowed listing).</summary>
    public static string? PeriodPin(JsonElement args) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty("period", out var p) ? p.GetRawText() : null;

    /// <summary>Case-insensitive substring match over the given fields; null query matches all, null fields never match.</summary>
    public static bool Matches(string? query, params string?[] fields) =>
        query is null || fields.Any(f => f is not null && f.Contains(query, StringComparison.OrdinalIgnoreCase));

    /// <summary>Standard refusal for an unknown entity id.</summary>
    public static PluginQueryException NotFound(string what, string id, string listTool) =>
        new("not_found", $"No {what} '{id}' exists on this connection. Use an id returned by {listTool}.");

    /// <summary>Report ordering: rows group by currency (ordinal), then sort by the numeric key and the dimension key,
    /// both in the caller's sort_direction.</summary>
    public static List<T> OrderReport<T>(List<T> rows, Func<T, string> currency, Func<T, IComparable> key,
        Func<T, string> dimensionKey, string direction) => direction == "asc"
            ? rows.OrderBy(currency, StringComparer.Ordinal).ThenBy(key).ThenBy(dimensionKey, StringComparer.Ordinal).ToList()
            : rows.OrderBy(currency, StringComparer.Ordinal).ThenByDescending(key).ThenByDescending(dimensionKey, StringComparer.Ordinal).ToList();

    /// <summary>Timeseries bucket [start, end) for one date, clipped to the period.</summary>
    public static (DateOnly Start, DateOnly End) Bucket(DateOnly date, string grain, DateOnly periodStart, DateOnly periodEnd)
    {
        var (start, end) = grain switch
        {
            "day" => (date, date.AddDays(1)),
            "week" => (date.AddDays(-(((int)date.DayOfWeek + 6) % 7)), date.AddDays(7 - (((int)date.DayOfWeek + 6) % 7))),
            "month" => (new DateOnly(date.Year, date.Month, 1), new DateOnly(date.Year, date.Month, 1).AddMonths(1)),
            "quarter" => (new DateOnly(date.Year, ((date.Month - 1) / 3 * 3) + 1, 1), new DateOnly(date.Year, ((date.Month - 1) / 3 * 3) + 1, 1).AddMonths(3)),
            "year" => (new DateOnly(date.Year, 1, 1), new DateOnly(date.Year + 1, 1, 1)),
            _ => (periodStart, periodEnd),
        };
        return (start < periodStart ? periodStart : start, end > periodEnd ? periodEnd : end);
    }

    /// <summary>Half-open caller window from an optional <c>period</c> arg (start / end_exclusive); missing or absent stays unbounded.</summary>
    public static (DateOnly? From, DateOnly? To) Window(JsonElement args) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty("period", out var p) && p.ValueKind == JsonValueKind.Object
            ? (QueryArgs.OptionalDate(p, "start"), QueryArgs.OptionalDate(p, "end_exclusive"))
            : (null, null);

    public static bool InWindow(DateOnly date, DateOnly? from, DateOnly? to) =>
        (from is null || date >= from) && (to is null || date < to);

    /// <summary>
    /// The host-pinned company-today from <c>query_metrics</c>; the wall clock only as a direct-invocation fallback.
    /// </summary>
    public static DateOnly CompanyToday(JsonElement args) =>
        QueryArgs.OptionalDate(args, "company_today") ?? DateOnly.FromDateTime(DateTime.UtcNow);

    public static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    public static string? Iso(DateOnly? date) => date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    public static string Rate(decimal rate) => rate.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
}
